namespace Torteza.Audio;

/// <summary>
/// Music tier — what kind of gameplay the local player is currently in.
/// </summary>
public enum MusicContext
{
    /// <summary>
    /// First member, so default(MusicContext) and unset fields read as None.
    /// </summary>
    None,
    Menu,
    Day,
    Night,
}

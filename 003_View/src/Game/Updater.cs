using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Velopack;

namespace Torteza.Game;

/// <summary>
/// Autoupdate via Velopack. Feed = /releases no servidor, ou o valor de --update-feed nos
/// argumentos de usuário. Fora de uma instalação o updater fica em NotInstalled.
/// </summary>
public static class Updater
{
    public const string FeedUrl = "https://torteza.example/releases";

    public enum State { NotInstalled, Idle, Checking, UpToDate, Available, Downloading, Restarting, Failed }

    private static UpdateManager? _manager;   // null = não instalado
    private static UpdateInfo? _update;

    public static State Current { get; private set; } = State.Idle;
    public static string? NewVersion { get; private set; }
    public static int Progress { get; private set; }
    public static string? Error { get; private set; }

    /// <summary>
    /// Processo iniciado por um hook do Velopack (argumento --veloapp-*): não deve entrar no jogo.
    /// </summary>
    public static bool IsInstallerHook { get; private set; }

    /// <summary>Versão instalada, ou ProjectSettings application/config/version. Padrão "dev".</summary>
    public static string Version =>
        _manager?.CurrentVersion?.ToString()
        ?? ProjectSettings.GetSetting("application/config/version", "dev").AsString();

    public static void Startup()
    {
        // Hook processes return before VelopackApp runs and no manager is created, so Check and
        // DownloadAndRestart do nothing.
        if (OS.GetCmdlineArgs().Any(a => a.StartsWith("--veloapp-", StringComparison.Ordinal)))
        {
            IsInstallerHook = true;
            Current = State.NotInstalled;
            return;
        }

        try
        {
            VelopackApp.Build().SetArgs(OS.GetCmdlineArgs()).Run();

            // Argumentos de usuário (depois de `--`).
            var user = OS.GetCmdlineUserArgs();
            var idx = Array.IndexOf(user, "--update-feed");
            // A trailing --update-feed with no value after it falls back to FeedUrl.
            var source = idx >= 0 && idx + 1 < user.Length ? user[idx + 1] : FeedUrl;

            _manager = new UpdateManager(source);
            // With no manager, Version falls back to the project setting.
            if (!_manager.IsInstalled) { _manager = null; Current = State.NotInstalled; }
        }
        catch (Exception e)
        {
            _manager = null;
            Current = State.NotInstalled;
            GD.PushWarning("Updater: " + e.Message);
        }
    }

    /// <summary>
    /// The method is async void, so callers cannot await it. They follow progress through Current,
    /// and errors end in Fail.
    /// </summary>
    public static async void Check()
    {
        // Only one operation runs at a time. A check is allowed again from Idle, UpToDate,
        // Available or Failed, so a failed check can be retried.
        if (_manager == null || Current is State.Checking or State.Downloading or State.Restarting) return;
        Current = State.Checking;
        try
        {
            _update = await _manager.CheckForUpdatesAsync();
            // A null result means no update, so NewVersion is cleared and the state becomes
            // UpToDate.
            NewVersion = _update?.TargetFullRelease.Version.ToString();
            Current = _update == null ? State.UpToDate : State.Available;
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// download → salva as configurações → aplica a atualização e reinicia.
    /// </summary>
    public static async void DownloadAndRestart()
    {
        // This only runs after Check has found an update, because _update is set there.
        if (_manager == null || _update == null || Current != State.Available) return;
        Current = State.Downloading;
        Progress = 0;
        try
        {
            await _manager.DownloadUpdatesAsync(_update, p => Progress = p);
            Current = State.Restarting;
            GameSettings.Save();
            await Task.Delay(300);                                  // settings chega em disco antes do build ser instalado
            _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease);
        }
        catch (Exception e) { Fail(e); }
    }

    private static void Fail(Exception e)
    {
        Error = e.Message;
        Current = State.Failed;
        GD.PushWarning("Updater: " + e.Message);
    }
}

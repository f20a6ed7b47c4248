namespace Torteza.Sim.Data;

/// <summary>Pacote de itens num slot de inventário.</summary>
public sealed record ItemStack(string Item, int Count = 1);

using System.Collections.Generic;
using Torteza.Sim.Core;
using Torteza.Sim.Data;

namespace Torteza.Sim.Kinetics;

/// <summary>Instantâneo (somente leitura) de um eixo: rotação comum + equilíbrio de carga.</summary>
public sealed record NetworkInfo(int Id, double Capacity, double Load, double Rpm,
                                 IReadOnlyList<int> Members)
{
    /// <summary>Carga maior que a capacidade.</summary>
    public bool Overloaded => Load > Capacity;

    /// <summary>
    /// Rede capaz de girar maquinário: exige capacidade e rotação positivas
    /// e não estar sobrecarregada.
    /// </summary>
    public bool Powered => Capacity > 0 && Rpm > 0 && !Overloaded;
}

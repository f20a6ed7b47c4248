using System;
using System.Collections.Generic;

namespace Torteza.Sim.Data;

/// <summary>All data problems found at load time, reported together.</summary>
public sealed class DataValidationException : Exception
{
    /// <summary>
    /// The message puts each error on its own line after the heading; Errors keeps them as separate
    /// entries.
    /// </summary>
    public DataValidationException(IReadOnlyList<string> errors)
        : base("Dados inválidos:\n" + string.Join("\n", errors))
    {
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}

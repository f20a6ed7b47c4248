using System;
using System.Collections.Generic;

namespace Torteza.Sim.Data;

/// <summary>All data problems found at load time, reported together.</summary>
public sealed class DataValidationException : Exception
{
    public IReadOnlyList<string> Errors { get; }
}

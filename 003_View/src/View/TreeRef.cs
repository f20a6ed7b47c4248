using Godot;
using Godot.Collections;

namespace Torteza.View;

/// <summary>Referência de árvore por índice de multimesh — sem um nó
/// (e um script) por árvore.</summary>
/// <param name="Multimesh">Qual multimesh guarda esta árvore.</param>
/// <param name="Index">O índice da instância dentro do multimesh.</param>
/// <param name="Transform">A transformação da instância.</param>
/// <param name="Model">O nome do modelo da árvore.</param>
public readonly record struct TreeRef(MultiMesh Multimesh, int Index, Transform3D Transform, string Model);

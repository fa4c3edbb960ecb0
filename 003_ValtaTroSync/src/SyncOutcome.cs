namespace ValtaTro.Sync;

/// <summary>
/// El resultado de UN intento de sincronizar.
/// </summary>
/// <param name="Error">
/// <c>null</c> si se entregó. Si no, un mensaje que explica el fallo.
/// </param>
/// <param name="Operations">
/// Cuántas operaciones entregó este intento.
/// </param>
public sealed record SyncOutcome(string? Error, int Operations)
{
    public bool Ok => Error == null;

    /// <summary>Un intento que no pudo.</summary>
    public static SyncOutcome Failed(string error) => new(error, 0);

    public bool CatalogueLanded { get; init; }
}

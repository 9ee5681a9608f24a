namespace MelraFen.Core.Capabilities.Oracle;

/// <summary>
/// Plan tipado de grants Oracle: se propone, no se aplica. Sin red, sin I/O,
/// sin estado.
/// </summary>
/// <param name="Minimal">Grants por objeto (vistas de diccionario, packages y
/// privilegios de sistema), uno por sentencia.</param>
/// <param name="Wide">Grants de roles, incluida la cabecera del rol agrupador
/// SELECT_CATALOG_ROLE.</param>
public sealed record OracleGrantPlan(
    IReadOnlyList<string> Minimal,
    IReadOnlyList<string> Wide)
{
    /// <summary>Plan vacío (no hay nada otorgable con GRANT).</summary>
    public static readonly OracleGrantPlan Empty = new(Array.Empty<string>(), Array.Empty<string>());

    /// <summary><c>true</c> si no hay nada que conceder.</summary>
    public bool IsEmpty => Minimal.Count == 0 && Wide.Count == 0;
}

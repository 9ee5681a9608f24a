using MelraFen.Core.Security;

namespace MelraFen.Core.Capabilities.Oracle;

/// <summary>
/// GENERADOR <b>PURO</b> del script Oracle de grants que otorga al usuario el
/// surface que una familia necesita.
///
/// CLASE PURA: SIN red, SIN IO, SIN estado; mismas entradas → misma salida.
///
/// Política de MENOR privilegio: jamás <c>DBA</c> ni roles amplios, ni
/// <c>SELECT ANY DICTIONARY</c>, ni <c>ALL PRIVILEGES</c>. Cada sentencia se
/// deriva del <see cref="CapabilityRequirement"/> (blocking+secondary) según la
/// <see cref="CatalogObjectKind"/> del objeto:
/// <list type="bullet">
/// <item><description><b>Vista de diccionario</b> <c>V$X</c> →
/// <c>GRANT SELECT ON V_$X TO &lt;U&gt;;</c> (la sentencia usa el nombre
/// físico).</description></item>
/// <item><description><b>Package</b> <c>DBMS_X</c> →
/// <c>GRANT EXECUTE ON SYS.DBMS_X TO &lt;U&gt;;</c>.</description></item>
/// <item><description><b>Privilegio de sistema</b> →
/// <c>GRANT &lt;priv&gt; TO &lt;U&gt;;</c>.</description></item>
/// <item><description><b>Rol</b> → <c>GRANT &lt;rol&gt; TO &lt;U&gt;;</c>; si la
/// familia requiere ≥2 objetos de diccionario se añade la CABECERA
/// <c>GRANT SELECT_CATALOG_ROLE TO &lt;U&gt;;</c>.</description></item>
/// </list>
/// Los objetos conocidos como ausentes del motor NO generan grant ni cuentan
/// para la cabecera.
/// </summary>
public static class OracleGrantScript
{
    private const string CatalogRole = "SELECT_CATALOG_ROLE";
    private const int RoleAlternativeThreshold = 2;        // objetos de diccionario que activan el rol

    /// <summary>Script PURO y determinista de grants Oracle para UN requisito.</summary>
    public static OracleGrantPlan For(CapabilityRequirement requirement, string grantee)
    {
        ArgumentNullException.ThrowIfNull(requirement);
        return ForAll(new[] { requirement }, grantee);
    }

    /// <summary>Variante fina: deriva el plan de los objetos bloqueantes que el
    /// <paramref name="block"/> declara ausentes, más todos los secundarios del
    /// requisito.</summary>
    public static OracleGrantPlan For(
        FeatureBlock block,
        CapabilityRequirement requirement,
        string grantee)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(requirement);
        var missing = new HashSet<string>(
            block.MissingObjects, StringComparer.OrdinalIgnoreCase);
        return Build(
            requirement.Blocking.Where(o => missing.Contains(o.Name))
                .Concat(requirement.Secondary),
            Grantee(grantee));
    }

    /// <summary>Script agregado y DETERMINISTA (orden estable, grants duplicados
    /// consolidados) para un conjunto de requisitos hacia UN usuario.</summary>
    public static OracleGrantPlan ForAll(
        IEnumerable<CapabilityRequirement> requirements, string grantee)
    {
        ArgumentNullException.ThrowIfNull(requirements);
        return Build(
            requirements.Where(r => r is not null)
                .SelectMany(r => r.Blocking.Concat(r.Secondary)),
            Grantee(grantee));
    }

    /// <summary>Resuelve el objeto FÍSICO para un nombre lógico de catálogo:
    /// <c>V$X</c>→<c>V_$X</c>, <c>GV$X</c>→<c>GV_$X</c>; lo demás
    /// (<c>ALL_SEGMENTS</c>) queda tal cual.</summary>
    public static string ToPhysicalName(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        if (name.StartsWith("GV$", StringComparison.Ordinal))
            return "GV_$" + name[3..];
        if (name.StartsWith("V$", StringComparison.Ordinal))
            return "V_$" + name[2..];
        return name;
    }

    // --- núcleo -------------------------------------------------

    private static OracleGrantPlan Build(
        IEnumerable<CatalogObject> objects, string user)
    {
        var serial = new List<string>();
        var roles = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);   // segura el dedup

        // Objetos de diccionario con grant propio; activan la cabecera del rol agrupador.
        var serialVDollarCount = 0;

        foreach (var o in objects)
        {
            if (o is null) continue;
            // Objetos que el motor no ofrece: ni grant ni recuento.
            if (IsKnownAbsent(o)) continue;

            var stmt = Statement(o, user);
            if (stmt is null || !seen.Add(stmt)) continue;

            if (o.Kind == CatalogObjectKind.Role)
            {
                roles.Add(stmt);
            }
            else
            {
                if (o.Kind == CatalogObjectKind.DictionaryObject) serialVDollarCount++;
                serial.Add(stmt);
            }
        }

        // Cabecera del rol agrupador: solo si la familia requiere al menos
        // RoleAlternativeThreshold objetos de diccionario con grant.
        if (serialVDollarCount >= RoleAlternativeThreshold)
        {
            var header = $"GRANT {CatalogRole} TO {user};";
            if (seen.Add(header)) roles.Add(header);
        }

        return (serial.Count == 0 && roles.Count == 0)
            ? OracleGrantPlan.Empty
            : new OracleGrantPlan(serial, roles);
    }

    /// <summary>Sentencia GRANT para UN objeto del catálogo, derivada SOLO de su
    /// <see cref="CatalogObject.Kind"/>. La validación pasa por
    /// <see cref="IsSafeObjectName"/> / <see cref="IsSafePrivilegeName"/>; lo que no
    /// valida se omite.</summary>
    private static string? Statement(CatalogObject o, string user) => o.Kind switch
    {
        CatalogObjectKind.DictionaryObject =>
            // El catálogo guarda el nombre lógico y la sentencia usa el físico.
            ToPhysicalName(o.PhysicalName ?? o.Name) is { } dictName &&
                IsSafeObjectName(dictName)
                ? $"GRANT SELECT ON {dictName} TO {user};"
                : null,
        // EXECUTE sobre el package de SYS.
        CatalogObjectKind.PackageVisibility =>
            o.Name is { } pkg && IsSafeObjectName(pkg)
                ? $"GRANT EXECUTE ON SYS.{pkg} TO {user};"
                : null,
        CatalogObjectKind.SystemPrivilege =>
            IsSafePrivilegeName(o.Name) ? $"GRANT {o.Name} TO {user};" : null,
        CatalogObjectKind.Role =>
            IsSafeObjectName(o.Name) && !IsForbidden(o.Name)
                ? $"GRANT {o.Name} TO {user};" : null,
        _ => null,
    };

    private static string Grantee(string grantee)
    {
        SqlIdentifierGuard.Validate(grantee, 128);     // 128, anti-inyección
        return grantee.ToUpperInvariant();              // escritura Oracle canónica en mayúsculas
    }

    // Objetos conocidos como ausentes del motor: nunca se conceden.
    private static readonly string[] KnownAbsentNames =
    {
        "ALL_SEGMENTS",
        "V$ALERTLOG",
        "V_$ALERTLOG",
    };

    private static bool IsKnownAbsent(CatalogObject o) =>
        KnownAbsentNames.Any(absent =>
            string.Equals(o.Name, absent, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(o.ProbeName, absent, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ToPhysicalName(o.ProbeName), absent, StringComparison.OrdinalIgnoreCase));

    // Inválidos explícitos de menor
    // privilegio — el generador jamás los escribe, aunque el sondeo los devolviera.
    private static readonly string[] ForbiddenGrants =
    {
        "DBA",
        "SELECT ANY DICTIONARY",
        "ALL PRIVILEGES",
        "SYSDBA",
        "SYSOPER",
        "EXP_FULL_DATABASE",
        "IMP_FULL_DATABASE",
        // Meta-privilegios que desbaratan el menor privilegio (grant arbitrario):
        "GRANT ANY PRIVILEGE",
        "GRANT ANY ROLE",
        "GRANT ANY OBJECT PRIVILEGE",
    };

    private static bool IsForbidden(string name) =>
        ForbiddenGrants.Any(f => string.Equals(name, f, StringComparison.OrdinalIgnoreCase))
        || name.StartsWith("GRANT ANY", StringComparison.OrdinalIgnoreCase);

    // Nombre de objeto válido para el guard (≤128) y ya EN MAYÚSCULAS.
    private static bool IsSafeObjectName(string name) =>
        SqlIdentifierGuard.IsValid(name, 128) &&
        string.Equals(name, name.ToUpperInvariant(), StringComparison.Ordinal);

    // Privilegio: uno o más tokens separados por espacio (p. ej. `CREATE TABLE`,
    // `ALTER ANY PROCEDURE`), cada uno nombre seguro; nunca un grant prohibido.
    private static bool IsSafePrivilegeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (IsForbidden(name)) return false;
        var tokens = name.Split(' ');
        return tokens.All(IsSafeObjectName);
    }
}

/*
 * Declares, for each watched feature, which catalog objects block it and which are only secondary,
 * split into instance-scoped and owner-scoped rules. Small factory helpers build each catalog
 * object with its kind, and the shared static fields reuse those objects across several rules. The
 * two arrays are joined into one list exposed as Requirements, with instance rules first.
 * OracleGrantScript reads these same objects to build GRANT statements, so the kind and name
 * chosen here decide each statement's form.
 */
namespace MelraFen.Core.Capabilities.Oracle;

/// <summary>
/// Fuente Oracle de los rieles de capacidad: por cada
/// <see cref="AppFeature"/> vigilado, qué debe existir y qué basta a medias.
/// Sin red, sin UI.
/// </summary>
public sealed class OracleFeatureRequirements : IFeatureRequirementSource
{
    /// <summary>
    /// Caveat key set only on the AwrViewer and PlanDiff rules, which are the two rules that have
    /// several blocking or secondary history views and AnyOf set to false.
    /// </summary>
    private const string CaveatPartialData = "Cap_Caveat_PartialData";

    // --- Objetos del catálogo: V$X guarda además su nombre físico V_$X. ---------------
    private static CatalogObject V(string bareName) =>
        new(CatalogObjectKind.DictionaryObject, "V$" + bareName, "V_$" + bareName);

    /// <summary>
    /// A dictionary object with no physical name keeps its own name in grants, because the grant
    /// script resolves PhysicalName ?? Name through ToPhysicalName, which changes only names
    /// starting with V$ or GV$.
    /// </summary>
    private static CatalogObject Dict(string name) =>
        new(CatalogObjectKind.DictionaryObject, name, PhysicalName: null);

    /// <summary>
    /// The grant script turns this kind into GRANT EXECUTE ON SYS.&lt;name&gt;, so the name passed
    /// here must not carry an owner prefix.
    /// </summary>
    private static CatalogObject Pkg(string name) =>
        new(CatalogObjectKind.PackageVisibility, name, PhysicalName: null);

    /// <summary>
    /// Privilege names may contain spaces; the grant script splits them on single spaces and checks
    /// each token as an uppercase identifier, so lowercase or double-spaced names produce no grant.
    /// </summary>
    private static CatalogObject Priv(string name) =>
        new(CatalogObjectKind.SystemPrivilege, name, PhysicalName: null);

    /// <summary>
    /// Roles become GRANT &lt;role&gt; TO &lt;user&gt; unless the name is on the grant script's
    /// forbidden list or starts with GRANT ANY.
    /// </summary>
    private static CatalogObject Rol(string name) =>
        new(CatalogObjectKind.Role, name, PhysicalName: null);

    /// <summary>
    /// V("SESSION") yields logical name V$SESSION and physical name V_$SESSION; grants use the V_$
    /// form.
    /// </summary>
    private static readonly CatalogObject VSession = V("SESSION");
    private static readonly CatalogObject VLock = V("LOCK");
    private static readonly CatalogObject VSql = V("SQL");
    private static readonly CatalogObject VSqlStats = V("SQLSTATS");
    private static readonly CatalogObject VSqlBindCapture = V("SQL_BIND_CAPTURE");
    private static readonly CatalogObject VSystemEvent = V("SYSTEM_EVENT");
    private static readonly CatalogObject VVersion = V("VERSION");
    private static readonly CatalogObject VDiagAlertExt = V("DIAG_ALERT_EXT");
    private static readonly CatalogObject VInstance = V("INSTANCE");
    /// <summary>
    /// Several rules share these two views. ForAll drops identical statements, and because both are
    /// dictionary objects they reach the threshold of two, so a plan for MonitorTablespace alone
    /// gives two SELECT grants plus ALTER SYSTEM in Minimal and the SELECT_CATALOG_ROLE header in
    /// Wide.
    /// </summary>
    private static readonly CatalogObject DbaDataFiles = Dict("DBA_DATA_FILES");
    private static readonly CatalogObject DbaFreeSpace = Dict("DBA_FREE_SPACE");
    /// <summary>
    /// Blocking for both AwrViewer and PlanDiff, so a combined plan grants it once.
    /// </summary>
    private static readonly CatalogObject HistSnapshot = Dict("DBA_HIST_SNAPSHOT");
    private static readonly CatalogObject HistSqlStat = Dict("DBA_HIST_SQLSTAT");
    private static readonly CatalogObject HistSqlText = Dict("DBA_HIST_SQLTEXT");
    private static readonly CatalogObject HistSysStat = Dict("DBA_HIST_SYSSTAT");
    private static readonly CatalogObject HistSqlPlan = Dict("DBA_HIST_SQL_PLAN");
    /// <summary>
    /// Each of these three packages is named by exactly one rule: LineProfiler, TuneAdvisor and
    /// SessionControl.
    /// </summary>
    private static readonly CatalogObject DbmsProfiler = Pkg("DBMS_PROFILER");
    private static readonly CatalogObject DbmsSqlTune = Pkg("DBMS_SQLTUNE");
    private static readonly CatalogObject DbmsMonitor = Pkg("DBMS_MONITOR");
    /// <summary>
    /// ALTER SYSTEM appears only in secondary lists, for MonitorTablespace and SessionControl.
    /// </summary>
    private static readonly CatalogObject AlterSystem = Priv("ALTER SYSTEM");
    private static readonly CatalogObject Advisor = Priv("ADVISOR");
    private static readonly CatalogObject AnalyzeAny = Priv("ANALYZE ANY");
    private static readonly CatalogObject AlterAnyProc = Priv("ALTER ANY PROCEDURE");
    private static readonly CatalogObject CreateTablePriv = Priv("CREATE TABLE");
    private static readonly CatalogObject CreateViewPriv = Priv("CREATE VIEW");
    private static readonly CatalogObject CreateSeqPriv = Priv("CREATE SEQUENCE");
    private static readonly CatalogObject CreateMViewPriv = Priv("CREATE MATERIALIZED VIEW");
    /// <summary>
    /// Secondary for the seven DDL and diagram rules. When the role grant and the threshold header
    /// produce the same statement text, the grant script's seen set keeps just one copy.
    /// </summary>
    private static readonly CatalogObject SelectCatalog = Rol("SELECT_CATALOG_ROLE");

    /// <summary>
    /// Returns the shared empty array on each access, so rules with nothing blocking or secondary
    /// carry an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<CatalogObject> None => Array.Empty<CatalogObject>();

    /// <summary>Requisitos de instancia.</summary>
    private static readonly CapabilityRequirement[] InstanceScoped =
    {
        // Sesiones vivas.
        new(AppFeature.MonitorSession, CapabilityScope.Instance,
            new[] { VSession }, None,
            AutoProbe: false, AnyOf: true),

        new(AppFeature.MonitorLock, CapabilityScope.Instance,
            new[] { VLock, VSession }, None,
            AutoProbe: false, AnyOf: true),

        // DBA_DATA_FILES + DBA_FREE_SPACE; ALTER SYSTEM = secundario.
        new(AppFeature.MonitorTablespace, CapabilityScope.Instance,
            new[] { DbaDataFiles, DbaFreeSpace }, new[] { AlterSystem },
            AutoProbe: false, AnyOf: true),

        // Latido: con sonda activa.
        new(AppFeature.DbHeartbeat, CapabilityScope.Instance,
            new[] { VSession, VSqlStats, DbaDataFiles, DbaFreeSpace }, None,
            AutoProbe: true, AnyOf: true),

        new(AppFeature.SessionControl, CapabilityScope.Instance,
            new[] { VSession }, new[] { VSql, AlterSystem, DbmsMonitor },
            AutoProbe: false, AnyOf: true),

        // AWR: DBA_HIST_SNAPSHOT obligatorio; el resto secundario, con aviso de
        // datos parciales.
        new(AppFeature.AwrViewer, CapabilityScope.Instance,
            new[] { HistSnapshot }, new[] { HistSqlStat, HistSqlText, HistSysStat, VInstance },
            AutoProbe: false, AnyOf: false, CaveatKey: CaveatPartialData),

        // DBA_HIST_SNAPSHOT + DBA_HIST_SQL_PLAN obligatorios; DBA_HIST_SQLSTAT secundario.
        new(AppFeature.PlanDiff, CapabilityScope.Instance,
            new[] { HistSnapshot, HistSqlPlan }, new[] { HistSqlStat },
            AutoProbe: false, AnyOf: false, CaveatKey: CaveatPartialData),

        new(AppFeature.WaitRadar, CapabilityScope.Instance,
            new[] { VSystemEvent }, None,
            AutoProbe: false, AnyOf: true),

        new(AppFeature.TuneAdvisor, CapabilityScope.Instance,
            new[] { DbmsSqlTune }, new[] { Advisor },
            AutoProbe: false, AnyOf: false),

        new(AppFeature.AlertStream, CapabilityScope.Instance,
            new[] { VDiagAlertExt }, None,
            AutoProbe: false, AnyOf: true),

        new(AppFeature.BindSpy, CapabilityScope.Instance,
            new[] { VSqlBindCapture }, new[] { VSql },
            AutoProbe: false, AnyOf: true),

        new(AppFeature.LineProfiler, CapabilityScope.Instance,
            new[] { DbmsProfiler }, None,
            AutoProbe: false, AnyOf: true),

        new(AppFeature.EnvRadar, CapabilityScope.Instance,
            new[] { VVersion, VSession, DbaDataFiles, DbaFreeSpace }, None,
            AutoProbe: true, AnyOf: true),
    };

    /// <summary>Requisitos por owner (rieles por usuario).</summary>
    private static readonly CapabilityRequirement[] OwnerScopedFeatures =
    {
        new(AppFeature.ContextDdl, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        new(AppFeature.QuickSearchDdl, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        new(AppFeature.DesignerPanel, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        new(AppFeature.DiagramTableInOut, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        new(AppFeature.DiagramDependency, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        new(AppFeature.DdlHarvest, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        new(AppFeature.DdlSnapshot, CapabilityScope.OwnerScoped,
            None, new[] { SelectCatalog },
            false, true, true),

        // Mutaciones por owner.
        new(AppFeature.CompilePlSql, CapabilityScope.OwnerScoped,
            None, new[] { AlterAnyProc },
            AutoProbe: false, AnyOf: true),

        new(AppFeature.RecompileChain, CapabilityScope.OwnerScoped,
            None, new[] { AlterAnyProc },
            AutoProbe: false, AnyOf: true),

        new(AppFeature.StatManager, CapabilityScope.OwnerScoped,
            None, new[] { AnalyzeAny },
            AutoProbe: false, AnyOf: true),

        new(AppFeature.CreateTable, CapabilityScope.OwnerScoped,
            None, new[] { CreateTablePriv },
            AutoProbe: false, AnyOf: true),

        new(AppFeature.ObjectForge, CapabilityScope.OwnerScoped,
            None, new[] { CreateViewPriv, CreateSeqPriv, CreateMViewPriv },
            AutoProbe: true, AnyOf: true),
    };

    /// <summary>Snapshot estático inmutable del catálogo Oracle.</summary>
    public static readonly OracleFeatureRequirements Default = new();

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below both arrays; moving
    /// it above them would pass null to Concat and fail type initialization. The result holds 25
    /// rules, 13 instance-scoped followed by 12 owner-scoped. Default is created earlier, but it
    /// reads this field only when Requirements is called.
    /// </summary>
    private static readonly CapabilityRequirement[] All =
        InstanceScoped.Concat(OwnerScopedFeatures).ToArray();

    /// <inheritdoc />
    public IReadOnlyList<CapabilityRequirement> Requirements => All;

    /// <inheritdoc />
    public IReadOnlyList<AppFeature> Unsupported { get; } = Array.Empty<AppFeature>();

    /// <inheritdoc />
    public IReadOnlyList<AppFeature> AlwaysAvailable { get; } = Array.Empty<AppFeature>();
}

using MelraFen.Core.Models;
using MelraFen.Core.ObjectParser;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI.Controllers;

/// <summary>
/// Resolves PL/SQL perf-surface tuning targets for PL/SQL Editor Inspect buttons. Centralizes
/// type gating AND owner defaulting so MainWindow is a dumb dispatcher.
/// </summary>
public static class PlSqlTuningTargetResolver
{
    /// <summary>True when the type maps to a PL/SQL projection kind.
    /// Other object types remain gated.</summary>
    public static bool IsSupported(OracleObjectType type) =>
        MapPlSqlType(type) is not null;

    /// <summary>Maps to the PL/SQL tree projection kind. Single source for PL/SQL gate AND
    /// projection path.</summary>
    public static PlSqlObjectType? MapPlSqlType(OracleObjectType type) => type switch
    {
        OracleObjectType.Procedure => PlSqlObjectType.Procedure,
        OracleObjectType.Function  => PlSqlObjectType.Function,
        OracleObjectType.Package   => PlSqlObjectType.Package,
        OracleObjectType.Trigger   => PlSqlObjectType.Trigger,
        _ => null,
    };

    /// <summary>Resolves the Inspect target. Pure — no MessageBox / MainWindow coupling.
    /// Explicit dropdown target wins; otherwise falls back to the tree-selected object,
    /// defaulting a missing owner to an empty string.</summary>
    public static PlSqlTuningResolution Resolve(
        PlSqlTuningTarget? explicitTarget,
        ObjectTreeNode? selectedNode,
        bool connected)
    {
        // NotConnected check FIRST so Inspect with no DB
        // returns the unambiguous gate signal.
        if (!connected) return PlSqlTuningResolution.NotConnected;

        // A dropdown target wins even when a tree node is also selected, and the node is then not
        // examined at all.
        if (explicitTarget is not null)
        {
            // Dropdown target re-gated so an unsupported-type
            // target can't build a wrong surface from raw SOURCE.
            if (!IsSupported(explicitTarget.Type))
                return PlSqlTuningResolution.Unsupported(explicitTarget.Type);
            return PlSqlTuningResolution.Ok(explicitTarget);
        }

        // A folder or other non-object node, or an object node without OracleObj, counts as
        // nothing selected. It yields Missing rather than Unsupported.
        if (selectedNode is null
            || selectedNode.Type != NodeType.Object
            || selectedNode.OracleObj is null)
        {
            return PlSqlTuningResolution.Missing;
        }

        var obj = selectedNode.OracleObj;
        // This is the same gate as the dropdown path, so both sources reject the same types.
        if (!IsSupported(obj.Type))
            return PlSqlTuningResolution.Unsupported(obj.Type);
        // A null owner becomes an empty string, so a target built from the tree never has a null
        // Owner. An explicit target keeps its owner unchanged.
        return PlSqlTuningResolution.Ok(new PlSqlTuningTarget(obj.Owner ?? string.Empty, obj.Name, obj.Type));
    }
}

/// <summary>Resolver outcome. <see cref="Status"/> tells what to show; <see cref="Target"/> is
/// the usable target only when <see cref="Status"/> is <see cref="PlSqlTuningTargetStatus.Ok"/>;
/// <paramref name="RejectedType"/> carries the unsupported type for the Inspect message.</summary>
public sealed record PlSqlTuningResolution(
    PlSqlTuningTargetStatus Status,
    PlSqlTuningTarget? Target,
    OracleObjectType? RejectedType)
{
    public static PlSqlTuningResolution Ok(PlSqlTuningTarget t)
        => new(PlSqlTuningTargetStatus.Ok, t, null);

    /// <summary>
    /// Unsupported carries the rejected type but never a Target.
    /// </summary>
    public static PlSqlTuningResolution Unsupported(OracleObjectType type)
        => new(PlSqlTuningTargetStatus.Unsupported, null, type);

    /// <summary>
    /// This is one shared instance. Record equality compares values, so checking Status gives the
    /// same result as comparing to it.
    /// </summary>
    public static readonly PlSqlTuningResolution Missing = new(PlSqlTuningTargetStatus.TargetMissing, null, null);

    /// <summary>No DB connection at the time of Inspect.</summary>
    public static readonly PlSqlTuningResolution NotConnected = new(PlSqlTuningTargetStatus.NotConnected, null, null);
}

/*
 * Four states for a PL/SQL tuning target: usable, unsupported, missing, not connected.
 */
namespace MelraFen.UI.Controllers;

public enum PlSqlTuningTargetStatus
{
    Ok,
    Unsupported,
    TargetMissing,
    NotConnected
}

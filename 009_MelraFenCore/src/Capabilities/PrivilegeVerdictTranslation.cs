using MelraFen.Abstractions;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Capabilities
{
  /// <summary>
  /// Translates an Abstractions-side <see cref="PrivilegeVerdict"/> into the Core-side
  /// <see cref="CapabilityState"/> and <see cref="DbFailureKind"/>.
  /// <para>
  /// A <see cref="PrivilegeVerdict.Denied"/> result is reported as
  /// <see cref="CapabilityState.Blocked"/> with <see cref="DbFailureKind.NotPermitted"/>,
  /// because the verdict means "we have not confirmed access", not a confirmed grant.
  /// </para>
  /// <para>
  /// Mapping:
  ///   Granted       ➝ <see cref="CapabilityState.Available"/>
  ///   Denied        ➝ <see cref="CapabilityState.Blocked"/>     (NEVER Available — see above)
  ///   Unknown       ➝ <see cref="CapabilityState.Unknown"/>
  ///
  /// Mapping of verdict ➝ failure kind:
  ///   Granted       ➝ <see cref="DbFailureKind.None"/>
  ///   Denied        ➝ <see cref="DbFailureKind.NotPermitted"/>
  ///   Unknown       ➝ <see cref="DbFailureKind.Unknown"/>
  /// </para>
  /// </summary>
  public static class PrivilegeVerdictTranslation
  {
    public static CapabilityState ToCapabilityState(this PrivilegeVerdict verdict)
    {
      // The discard arm catches Unknown and any other value, including an undefined integer cast
      // to the enum, so nothing unrecognised can reach Available; only Granted does.
      return verdict switch
      {
        PrivilegeVerdict.Granted => CapabilityState.Available,
        PrivilegeVerdict.Denied  => CapabilityState.Blocked,    // never Available
        _                        => CapabilityState.Unknown,
      };
    }

    /// <summary>
    /// Keep this in step with ToCapabilityState: Available pairs only with None, and Blocked with
    /// NotPermitted.
    /// </summary>
    public static DbFailureKind ToFailureKind(this PrivilegeVerdict verdict)
    {
      // Same discard rule: anything other than Granted or Denied becomes Unknown, never None.
      return verdict switch
      {
        PrivilegeVerdict.Granted => DbFailureKind.None,
        PrivilegeVerdict.Denied  => DbFailureKind.NotPermitted, // negative-consolidated verdict, not confirmed grant
        _                        => DbFailureKind.Unknown,
      };
    }
  }
}

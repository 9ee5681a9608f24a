using MelraFen.Abstractions;
using MelraFen.Core.Capabilities;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Capabilities
{
  /// <summary>
  /// Translates an Abstractions-side <see cref="PrivilegeVerdict"/> into the Core-side
  /// <see cref="CapabilityState"/> and <see cref="DbFailureKind"/>.
  /// <para>
  /// A <see cref="PrivilegeVerdict.Missing"/> result is reported as
  /// <see cref="CapabilityState.Blocked"/> with <see cref="DbFailureKind.AccessDenied"/>,
  /// because the verdict means "we have not confirmed access", not a confirmed grant.
  /// </para>
  /// <para>
  /// Mapping:
  ///   Full          ➝ <see cref="CapabilityState.Available"/>
  ///   Missing       ➝ <see cref="CapabilityState.Blocked"/>     (NEVER Available — see above)
  ///   Unknown       ➝ <see cref="CapabilityState.Unknown"/>
  ///
  /// Mapping of verdict ➝ failure kind:
  ///   Full          ➝ <see cref="DbFailureKind.None"/>
  ///   Missing       ➝ <see cref="DbFailureKind.AccessDenied"/>
  ///   Unknown       ➝ <see cref="DbFailureKind.Unknown"/>
  /// </para>
  /// </summary>
  public static class PrivilegeVerdictTranslation
  {
    public static CapabilityState ToCapabilityState(this PrivilegeVerdict verdict)
    {
      // The discard arm catches Unknown and any other value, including an undefined integer cast
      // to the enum, so nothing unrecognised can reach Available; only Full does.
      return verdict switch
      {
        PrivilegeVerdict.Full    => CapabilityState.Available,
        PrivilegeVerdict.Missing => CapabilityState.Blocked,    // never Available
        _                        => CapabilityState.Unknown,
      };
    }

    /// <summary>
    /// Keep this in step with ToCapabilityState: Available pairs only with None, and Blocked with
    /// AccessDenied.
    /// </summary>
    public static DbFailureKind ToFailureKind(this PrivilegeVerdict verdict)
    {
      // Same discard rule: anything other than Full or Missing becomes Unknown, never None.
      return verdict switch
      {
        PrivilegeVerdict.Full    => DbFailureKind.None,
        PrivilegeVerdict.Missing => DbFailureKind.AccessDenied, // negative-consolidated verdict, not confirmed grant
        _                        => DbFailureKind.Unknown,
      };
    }
  }
}

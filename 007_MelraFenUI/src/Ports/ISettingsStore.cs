using MelraFen.UI.Settings;

namespace MelraFen.UI.Ports;

/// <summary>
/// Persistence for AppSettings.
/// </summary>
public interface ISettingsStore
{
    AppSettings Current { get; }
    /// <summary>
    /// Save reports its outcome as a bool value.
    /// </summary>
    bool Save();
}

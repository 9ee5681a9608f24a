namespace MelraFen.Core.Services;

/// <summary>Bağlantı rengi + ortamı etiketi.</summary>
public record ConnectTag(
    string ProfileName,
    ConnectEnvironment Environment,
    string ColorHex,
    bool AutoEnableProdGuard = true);

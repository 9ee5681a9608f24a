namespace MelraFen.Core.Services;

/// <summary>Kısayol + komut açıklamasını içerir.</summary>
public record AppCommand(
    string Id, string Name, string Description,
    string Shortcut, string Category);

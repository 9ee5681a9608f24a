namespace MelraFen.Core.Services;

/// <summary>
/// Profil statystyczny pojedynczej kolumny.
/// </summary>
public record ColumnProfile(string Name, string DataType, long TotalRows, long NullCount, long UniqueCount, string? MinValue, string? MaxValue, double NullRatio, string? Failure = null)
{
    /// <summary>
    /// <c>true</c>, gdy statystyki kolumny zostały odczytane, czyli gdy <c>Failure</c> jest <c>null</c>.
    /// </summary>
    public bool StatsWereRead => Failure == null;
}

namespace MelraFen.Abstractions;

/// <summary>Whether a table has segments on disk, as the dictionary reports it.</summary>
public enum TableSpaceAllocation
{
    /// <summary>The provider could not report the allocation state.</summary>
    Unknown,

    /// <summary>
    /// Unknown is zero, so a default value claims neither allocation state.
    /// </summary>
    Allocated,
    NotAllocated,
}

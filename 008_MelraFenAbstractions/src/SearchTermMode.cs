namespace MelraFen.Abstractions;

/// <summary>How the words of an object search combine.</summary>
public enum SearchTermMode
{
    /// <summary>Any word matches.</summary>
    AnyTerm,
    /// <summary>Every word must appear, in any order.</summary>
    AllTerms,
}

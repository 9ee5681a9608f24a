using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>View DDL — runtime, dictionary text, and Oracle's completion flags. All non-key fields.</summary>
public sealed record ViewDefinitionSpec(string? Text, long? DictionaryLengthBytes, bool? ConfirmedComplete);

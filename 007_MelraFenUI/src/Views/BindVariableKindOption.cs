/*
 * Pairs a bind value kind with a display label for selection lists.
 */
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.UI.Views;

public sealed record BindVariableKindOption(BindValueKind Value, string Label);

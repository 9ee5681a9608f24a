using System;
using System.Collections.Generic;

namespace MelraFen.Diagrams
{
    /// <summary>
    /// The diagram handed back to a screen — diagram source text, never a rendering.
    /// </summary>
    public sealed class DiagramView
    {
        /// <summary>
        /// Kind stays English; use DiagramLabels.KindName for the name shown to the user.
        /// </summary>
        public DiagramKind Kind { get; init; }
        /// <summary>
        /// Title, MermaidSource and PlantUmlSource default to the empty string, never null.
        /// </summary>
        public string Title { get; init; } = string.Empty;
        public string MermaidSource { get; init; } = string.Empty;
        /// <summary>
        /// When Available is false, read Reason; the diagram fields then carry no diagram.
        /// </summary>
        public bool Available { get; init; }

        /// <summary>Why the diagram could not be produced. Meaningless unless Available is false.</summary>
        public string Reason { get; init; } = null!;

        /// <summary>
        /// null! only silences the nullable warning; a view built without a Graph holds null here.
        /// </summary>
        public DiagramGraph Graph { get; init; } = null!;
        /// <summary>
        /// Counts carried with the view, so a screen can size or warn before reading the graph.
        /// </summary>
        public int NodeCount { get; init; }
        public int EdgeCount { get; init; }

        /// <summary>PlantUML text — kept as well as Mermaid. Empty when unused.</summary>
        public string PlantUmlSource { get; init; } = string.Empty;

        /// <summary>A summary of the graph itself. Empty when there is no graph.</summary>
        public string StatusNote { get; init; } = string.Empty;

        /// <summary>One-line reading hints: colour meanings and line styles of the diagram.</summary>
        public IReadOnlyList<string> Legend { get; init; } = Array.Empty<string>();

        /// <summary>
        /// True when the diagram is missing content the source had — an unclosed comment, an
        /// unclosed quote, or a member count gap.
        /// </summary>
        public bool HasMissingContent { get; init; }

        /// <summary>
        /// The texts of the warning banner, such as those DiagramLossInfo.Describe returns.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// What a diagram failed to show: the read diagnostics of the source and the gap between
    /// the members the source declares and the members drawn.
    /// </summary>
    public sealed class DiagramLossInfo
    {
        /// <summary>
        /// Starts as an empty diagnostics object, so Read is never null unless it is set to null.
        /// </summary>
        public MelraFen.Core.Optimization.PlSql.PlSqlReadDiagnostics Read { get; init; } = new();

        /// <summary>How many procedures/functions/triggers the source has.</summary>
        public int SourceMembers { get; init; }

        /// <summary>How many the diagram actually drew.</summary>
        public int DrawnMembers { get; init; }

        /// <summary>
        /// True when the drawing shows fewer members than the source declares.
        /// </summary>
        public bool MemberCountGap => SourceMembers > 0 && DrawnMembers < SourceMembers;

        /// <summary>
        /// Any read issue or a member count gap counts as a loss; a gap needs SourceMembers above
        /// zero.
        /// </summary>
        public bool HasLoss => Read.HasIssue || MemberCountGap;

        /// <summary>Plain-language notes, in the order a reader should see them.</summary>
        public IReadOnlyList<string> Describe(DiagramLabels labels)
        {
            // A null labels argument falls back to the English defaults.
            if (labels is null) labels = new DiagramLabels();
            var list = new List<string>();
            if (Read.MaskingFallbackUsed)
                list.Add(labels.WarnMaskingFallback);
            // Masking comes first: when it failed, the comment and quote findings that follow may
            // also be unreliable.
            if (Read.Scrub.UnclosedBlockComment)
                list.Add(string.Format(labels.WarnUnclosedComment,
                    Read.Scrub.UnclosedBlockCommentLine,
                    Read.Scrub.BlockCommentOpenCount,
                    Read.Scrub.BlockCommentCloseCount));
            // The quote check is not exclusive with the comment check, so both warnings can appear
            // together.
            if (Read.Scrub.UnclosedQuote)
                list.Add(string.Format(labels.WarnUnclosedQuote, Read.Scrub.UnclosedQuoteLine));
            // For example, 5 members in the source with 3 drawn adds "The source has 5
            // procedures/functions but only 3 are drawn."
            if (MemberCountGap)
                list.Add(string.Format(labels.WarnMemberCountGap, SourceMembers, DrawnMembers));
            // An empty list means nothing was found missing.
            return list;
        }
    }
}

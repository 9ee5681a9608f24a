/*
 * Holds every user-facing text of the diagram project as a settable string property with an
 * English default, and four lookup methods that turn enum values into those texts. UnknownReason,
 * RoleName, KindName and AxisName each read the matching property at call time, so a replacement
 * assigned before the call is what comes back. Many properties are composite format templates
 * whose {n} placeholders the caller fills with string.Format. DiagramLossInfo.Describe is one such
 * caller: it picks four of the warning templates and fills them from the read diagnostics.
 */
using System;

namespace MelraFen.Diagrams
{
    /// <summary>
    /// Every string the diagram project writes — labels of a chart as much as a warning on
    /// the screen. The defaults are the English texts; the host may replace any member with
    /// a translation.
    /// </summary>
    public sealed class DiagramLabels
    {
        /// <summary>Why a column could not be analysed.</summary>
        public string UnknownReason(MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind kind)
        {
            // Each of the twelve named kinds returns its own ColIoUnknown* property. Any other
            // value, such as a kind with no arm here or an undefined number cast to the enum,
            // falls to ColColumnUnknown, so it shows the generic "unknown" text instead of
            // throwing. For example, TooLarge returns "too large — stopped here" unless the host
            // replaced it.
            return kind switch
            {
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.SelectStar             => ColIoUnknownSelectStar,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.DynamicSql             => ColIoUnknownDynamicSql,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.InsertNoColumnList      => ColIoUnknownInsertNoColumnList,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.RecordInsert           => ColIoUnknownRecordInsert,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.CteNotSupported        => ColIoUnknownCteNotSupported,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.SubqueryOpaque         => ColIoUnknownSubqueryOpaque,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.QualifierUnresolved    => ColIoUnknownQualifierUnresolved,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.AmbiguousColumn        => ColIoUnknownAmbiguousColumn,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.CursorNotResolved      => ColIoUnknownCursorNotResolved,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.ParseFailed            => ColIoUnknownParseFailed,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.TooLarge               => ColIoUnknownTooLarge,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoUnknownKind.DictionaryUnavailable  => ColIoUnknownDictionaryUnavailable,
                _                                                                                    => ColColumnUnknown,
            };
        }

        /// <summary>How one column is used — English names are internal, the reports and the
        /// matrix columns use these.</summary>
        public string RoleName(MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole role)
        {
            // Unlike UnknownReason, the fallback here is role.ToString(). A role with no arm
            // therefore shows its English enum name, or a plain number for an undefined value, and
            // no translated property is used.
            return role switch
            {
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.Projection   => RoleProjection,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.Filter       => RoleFilter,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.Join         => RoleJoin,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.Order        => RoleOrder,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.Group        => RoleGroup,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.InsertTarget => RoleInsertTarget,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.UpdateSet    => RoleUpdateSet,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.MergeTarget  => RoleMergeTarget,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.Returning    => RoleReturning,
                MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoRole.ValueSource  => RoleValueSource,
                _ => role.ToString(),
            };
        }

        /// <summary>A diagram's name — the Kind stays English (it is a stable identifier).</summary>
        public string KindName(DiagramKind kind)
        {
            // KindColumnIo is declared far below, with the other column IN/OUT texts, not in the
            // kinds group. A kind with no arm comes back as its enum name.
            return kind switch
            {
                DiagramKind.TableIo      => KindTableIo,
                DiagramKind.CallGraph    => KindCallGraph,
                DiagramKind.Activity     => KindActivity,
                DiagramKind.Swimlane     => KindSwimlane,
                DiagramKind.Sequence     => KindSequence,
                DiagramKind.DfdContext   => KindDfdContext,
                DiagramKind.DfdLevel1    => KindDfdLevel1,
                DiagramKind.Component    => KindComponent,
                DiagramKind.Erd          => KindErd,
                DiagramKind.State        => KindState,
                DiagramKind.ColumnIo     => KindColumnIo,
                _ => kind.ToString(),
            };
        }

        /// <summary>One lane group's name.</summary>
        public string AxisName(SwimlaneAxis axis)
        {
            // Only these four axes have texts. LaneNormalPath and LaneExceptionPath are not
            // returned from here.
            return axis switch
            {
                SwimlaneAxis.Unit      => LaneUnit,
                SwimlaneAxis.Depth     => LaneDepth,
                SwimlaneAxis.Data      => LaneData,
                SwimlaneAxis.Exception => LaneException,
                _ => axis.ToString(),
            };
        }

        // --- diagram kinds (the header and status line use these) ---
        public string KindTableIo { get; set; } = "Table IN/OUT";
        /// <summary>
        /// Read by KindName for DiagramKind.CallGraph. The kinds group is used by the header and
        /// the status line.
        /// </summary>
        public string KindCallGraph { get; set; } = "Call graph";
        public string KindActivity { get; set; } = "Activity";
        public string KindSwimlane { get; set; } = "Swimlane";
        public string KindSequence { get; set; } = "Sequence";
        /// <summary>
        /// The "level 0" wording matches DfdBalanced, which speaks of level 0 and level 1 flows. A
        /// translation changes both texts separately.
        /// </summary>
        public string KindDfdContext { get; set; } = "DFD context (level 0)";
        public string KindDfdLevel1 { get; set; } = "DFD level 1";
        public string KindComponent { get; set; } = "Component";
        public string KindErd { get; set; } = "ERD";
        /// <summary>
        /// KindName reads this for DiagramKind.State.
        /// </summary>
        public string KindState { get; set; } = "State";

        // --- diagram nodes ---
        public string Start { get; set; } = "start";
        /// <summary>
        /// Start and End label the two terminal nodes, and none of the node texts carries a
        /// placeholder.
        /// </summary>
        public string End { get; set; } = "end";
        public string Decision { get; set; } = "decision";
        public string LoopHead { get; set; } = "loop";
        public string ExceptionHandler { get; set; } = "handler";
        /// <summary>
        /// Commit and Rollback default to the SQL keywords in upper case. A host can still replace
        /// them like any other member.
        /// </summary>
        public string Commit { get; set; } = "COMMIT";
        public string Rollback { get; set; } = "ROLLBACK";
        /// <summary>
        /// This is a plain marker with no placeholder, so it carries no count or line number.
        /// </summary>
        public string CommitInLoopWarn { get; set; } = "COMMIT inside loop";

        /// <summary>"depth {0}" — the depth number itself is never translated.</summary>
        public string DepthLabel { get; set; } = "depth";

        // --- legend / notes ---
        public string Estimated { get; set; } = "estimated";

        // --- lanes ---
        public string LaneUnit { get; set; } = "program unit";
        /// <summary>
        /// Returned by AxisName for SwimlaneAxis.Depth.
        /// </summary>
        public string LaneDepth { get; set; } = "call depth";
        public string LaneData { get; set; } = "data target";
        public string LaneException { get; set; } = "normal / exception";
        /// <summary>
        /// This text and LaneExceptionPath name single paths, while LaneException names the whole
        /// axis. AxisName never returns either of them.
        /// </summary>
        public string LaneNormalPath { get; set; } = "normal path";
        public string LaneExceptionPath { get; set; } = "exception path";

        /// <summary>"folded {0} lanes into {1}" — {0} and {1} are produced by the caller.</summary>
        public string LaneFolded { get; set; } = "folded {0} lanes into {1}";

        // --- dfd ---
        public string DfdCaller { get; set; } = "caller";
        /// <summary>
        /// This marks the caller node on the return side of the flow, apart from DfdCaller on the
        /// way in.
        /// </summary>
        public string DfdCallerReturn { get; set; } = "caller (return)";
        public string DfdExternal { get; set; } = "external object";
        /// <summary>
        /// DfdRead and DfdWrite are flow direction words with no placeholders.
        /// </summary>
        public string DfdRead { get; set; } = "read";
        public string DfdWrite { get; set; } = "write";

        /// <summary>"balance mismatch: {0}" — {0} is the table list the caller produced.</summary>
        public string DfdUnbalanced { get; set; } = "balance mismatch: {0}";
        /// <summary>
        /// This is the counterpart of DfdUnbalanced and has no placeholder, so it needs no table
        /// list.
        /// </summary>
        public string DfdBalanced { get; set; } = "level 0 / level 1 flows match";

        // --- reasons shown in the viewer — {0} is the value being explained ---
        /// <summary>Why a dynamic SQL could not be resolved: {0} is the reason's label.</summary>
        public string UnknownDynamicSql { get; set; } = "dynamic SQL (variable) — unknown target, {0}";

        /// <summary>Why a control flow graph failed: {0} is the reason's label.</summary>
        public string CfgIncomplete { get; set; } = "control flow graph incomplete: {0}";

        // --- stand-in states ---
        public string EmptyGraph { get; set; } = "nothing to draw — the analysis result is empty";
        /// <summary>
        /// NotAvailable and EmptyGraph are whole sentences shown where a diagram would be.
        /// </summary>
        public string NotAvailable { get; set; } = "not available for this object";
        /// <summary>
        /// This has no placeholder, so the scale factor is not part of the text.
        /// </summary>
        public string FigureScaled { get; set; } = "this figure was scaled down — zoom in on screen";

        // --- legend entries ---
        public string LegendCycle { get; set; } = "red dashed = cycle (kept, not removed)";
        /// <summary>
        /// Each legend entry names a colour and a line style as plain text. Nothing ties the words
        /// to the styles the exporters write, so changing a style means changing its sentence too.
        /// </summary>
        public string LegendException { get; set; } = "orange dotted = exception path";
        public string LegendTransaction { get; set; } = "bold blue = transaction boundary";
        public string LegendBackEdge { get; set; } = "bold loop-back = natural loop";
        public string LegendDynamic { get; set; } = "purple = dynamic SQL";
        /// <summary>
        /// This text names Mermaid because lanes there become grouping boxes.
        /// </summary>
        public string LegendSubgraphApprox { get; set; } = "lanes are drawn as grouping boxes — Mermaid has no real UML activity partition";

        // --- erd ---
        public string ErdFromCodeMark { get; set; } = "from code";
        /// <summary>
        /// ErdFromCodeMark and ErdPkGuessMark are short marks set beside a box or key to show where
        /// it came from.
        /// </summary>
        public string ErdPkGuessMark { get; set; } = "PK guessed from the name";

        // --- ERD cues — how much trust each box carries ---
        public string ErdColumnsUnread { get; set; } = "the column list could not be read — no privilege on the data dictionary, or not connected";
        /// <summary>
        /// The dictionary view names are written inside the sentence itself, so a translation must
        /// carry them along.
        /// </summary>
        public string ErdLegendDictionary { get; set; } = "columns and keys come from the data dictionary (ALL_TAB_COLUMNS / ALL_CONSTRAINTS)";
        public string ErdLegendFromCode { get; set; } = "the dictionary could not be read — only the columns referenced in the code are shown";
        public string ErdLegendUnread { get; set; } = "the column list could not be read — the boxes show what is known, nothing is guessed";
        /// <summary>
        /// {0} is filled with the failure reason. The template must not use a higher index than the
        /// caller passes, or string.Format throws FormatException.
        /// </summary>
        public string ErdColumnsUnreadWhy { get; set; } = "column read failed: {0}";

        // --- section and column names of the HTML documents ---
        public string SecOverview { get; set; } = "Overview";
        public string SecInterface { get; set; } = "Interface";
        public string SecDataFlow { get; set; } = "Data flow (DFD)";
        public string SecControlFlow { get; set; } = "Control flow";
        public string SecStructure { get; set; } = "Structure";
        public string SecData { get; set; } = "Data";
        public string SecTuning { get; set; } = "Tuning recommendations";
        public string SecLimits { get; set; } = "Limits and unknowns";
        /// <summary>
        /// This section and ColStatementText give the unshortened text that compact folding hides
        /// in the diagrams.
        /// </summary>
        public string SecAllStatements { get; set; } = "All statements (not shortened)";
        public string ColStatementText { get; set; } = "Statement (full text)";
        /// <summary>
        /// SecAppendix is the section title. AppendixSummary and AppendixOmitted below carry the
        /// count.
        /// </summary>
        public string SecAppendix { get; set; } = "Appendix — diagram source";
        public string ColName { get; set; } = "Name";
        public string ColDirection { get; set; } = "Direction";
        public string ColType { get; set; } = "Type";
        public string ColDefault { get; set; } = "Default";
        public string ColLine { get; set; } = "Line";
        public string ColTable { get; set; } = "Table";
        public string ColOperation { get; set; } = "Operation";
        public string ColMember { get; set; } = "Member";
        public string ColRuleId { get; set; } = "Rule";
        public string ColSeverity { get; set; } = "Severity";
        public string ColTitle { get; set; } = "Title";
        public string ColImpact { get; set; } = "Impact";
        public string ColColumn { get; set; } = "Column";
        public string ColKey { get; set; } = "Key";
        /// <summary>
        /// The header is "Null" for the nullable column of an ERD table listing.
        /// </summary>
        public string ColNullable { get; set; } = "Null";
        public string ColItem { get; set; } = "Item";
        public string ColValue { get; set; } = "Value";
        public string ColLoopDepth { get; set; } = "Loop depth";
        public string ColHandler { get; set; } = "Handler";

        // --- prose labels ---
        public string LabelOwner { get; set; } = "Owner";
        /// <summary>
        /// This has the same default as ColType, but it is a separate property, so prose and table
        /// headers can be translated differently.
        /// </summary>
        public string LabelType { get; set; } = "Type";
        public string LabelLines { get; set; } = "Lines";
        public string LabelTables { get; set; } = "Tables";
        public string LabelSelects { get; set; } = "SELECT";
        public string LabelDml { get; set; } = "DML";
        public string LabelDynamic { get; set; } = "Dynamic SQL";
        public string LabelCalls { get; set; } = "Calls";
        /// <summary>
        /// Only the label is stored here. The time value itself is supplied where the document is
        /// written.
        /// </summary>
        public string LabelGeneratedAt { get; set; } = "Generated";
        public string LabelTool { get; set; } = "Tool";
        public string LabelReturns { get; set; } = "Returns";
        /// <summary>
        /// This is the prose word for an empty value. NoneNotApplicable, NoneNoData and
        /// NoneUnreadable below give the reason a section is empty.
        /// </summary>
        public string LabelNone { get; set; } = "none";

        // --- why a section is empty ---
        public string NoneNotApplicable { get; set; } = "not applicable";
        public string NoneNoData { get; set; } = "no data";
        /// <summary>
        /// "could not read" differs from "no data": the source or dictionary failed, rather than
        /// holding nothing.
        /// </summary>
        public string NoneUnreadable { get; set; } = "could not read";

        // --- the limits section (fact vs assumption) ---
        public string LimitsEmptyTableTitle { get; set; } = "Items that came out empty";
        /// <summary>
        /// This has the same default as ColItem, but it is a separate member used in the
        /// empty-items table.
        /// </summary>
        public string ColEmptyItem { get; set; } = "Item";
        public string ColEmptyWhy { get; set; } = "Why it is empty";
        public string ColEmptyBasis { get; set; } = "Basis";
        /// <summary>
        /// The Basis* texts are full sentences ending in a period and have no placeholders. Each
        /// states the finding behind one empty item.
        /// </summary>
        public string BasisNoParameters { get; set; } = "This object declares no parameters and no members.";
        public string BasisBalanceMatched { get; set; } = "The DFD balance check found no mismatch.";
        public string BasisNoActivity { get; set; } = "The control-flow graph was not built for this object.";
        public string BasisNoControlPoints { get; set; } = "No loop, exception handler or transaction point was found.";
        public string BasisNoStatements { get; set; } = "No statement list was collected for this object.";
        public string BasisNoTableAccess { get; set; } = "No table access was found in the source.";
        public string BasisNoColumnIo { get; set; } = "Column level IN/OUT was not analysed.";
        public string BasisNoTuning { get; set; } = "The tuning rules found nothing to report.";
        /// <summary>
        /// This is the basis for an empty column IN/OUT unknown list, as opposed to
        /// BasisNoColumnIo, where no analysis ran.
        /// </summary>
        public string BasisColumnIoClean { get; set; } = "Every SQL statement was parsed; nothing was left unknown.";

        // --- the appendix ---
        public string AppendixSummary { get; set; } = "Appendix — {0} diagram sources (click to open)";
        /// <summary>
        /// This is a heading with no placeholder.
        /// </summary>
        public string AppendixSharedStyles { get; set; } = "Shared colour definitions (used by every diagram below)";
        /// <summary>
        /// {0} is the count of diagram sources left out of the printed form.
        /// </summary>
        public string AppendixOmitted { get; set; } = "Appendix: {0} diagram sources were left out of this printout. They are in the HTML version.";

        /// <summary>The figure size table — natural size vs size on paper.</summary>
        public string FigTableTitle { get; set; } = "Figure size notice";
        /// <summary>
        /// FigTableColFig to FigTableColWhy are the five headers of the figure size table.
        /// </summary>
        public string FigTableColFig { get; set; } = "Figure";
        public string FigTableColNatural { get; set; } = "Natural size";
        public string FigTableColOnPaper { get; set; } = "On paper";
        public string FigTableColCut { get; set; } = "Not printed";
        public string FigTableColWhy { get; set; } = "Why";
        /// <summary>"scaled to {0}%" / "right {0}% not printed".</summary>
        public string FigShrunkInDoc { get; set; } = "This figure was shrunk to {0}% of its natural size to fit the paper. On screen it is shown at full size.";
        /// <summary>
        /// {0} is a percentage of width. The percent sign is already in the template, so the caller
        /// passes only the number.
        /// </summary>
        public string FigCutInDoc { get; set; } = "This figure is wider than the paper, so {0}% of its right side was not printed. See the full figure on screen or in the HTML file.";
        public string LabelCrudMatrix { get; set; } = "CRUD matrix";
        public string LabelTableDetail { get; set; } = "Table detail";
        /// <summary>
        /// {0} is filled by the caller. Placeholders cannot go beyond the arguments passed, or
        /// string.Format throws FormatException.
        /// </summary>
        public string LabelCompileErrors { get; set; } = "This object has compile errors ({0}). The analysis may differ from the executing code.";
        public string LabelNoFigures { get; set; } = "No figures selected — the document will contain tables only.";
        public string LabelSourceOf { get; set; } = "source";
        /// <summary>
        /// This template has three placeholders. A translation may reorder them in the text,
        /// because the index and not the position picks the argument.
        /// </summary>
        public string FigureCaption { get; set; } = "Figure {0}. {1} — source: {2}";
        /// <summary>
        /// SeverityHigh, SeverityMid and SeverityLow are the three severity words of the tuning
        /// table.
        /// </summary>
        public string SeverityHigh { get; set; } = "high";
        public string SeverityMid { get; set; } = "medium";
        public string SeverityLow { get; set; } = "low";

        // --- HTML viewer chrome ---
        public string ViewerZoomIn { get; set; } = "zoom in";
        /// <summary>
        /// The viewer texts are button and hint labels with no placeholders.
        /// </summary>
        public string ViewerZoomOut { get; set; } = "zoom out";
        public string ViewerReset { get; set; } = "reset";
        public string ViewerFit { get; set; } = "fit";
        public string ViewerHint { get; set; } = "drag = pan · wheel = zoom · double click = reset";
        public string ViewerRenderFailed { get; set; } = "render failed";
        /// <summary>
        /// This is shown when the viewer stops a request that goes outside the document.
        /// </summary>
        public string ViewerBlockedRequest { get; set; } = "blocked an external request";
        public string ViewerFindPlaceholder { get; set; } = "Find by name";
        /// <summary>"current / count" of the find box.</summary>
        public string ViewerFindCount { get; set; } = "{0} / {1}";
        /// <summary>
        /// This replaces the "{0} / {1}" counter when the search finds nothing.
        /// </summary>
        public string ViewerFindNone { get; set; } = "no match";

        // --- warning banner ---
        public string WarnMissingTitle { get; set; } = "Some content is missing from this diagram";
        public string WarnUnclosedComment { get; set; } = "A comment is left open at line {0}. Found {1} opening and {2} closing markers. Content after that line may be misread in this diagram.";
        /// <summary>
        /// Describe passes only the line number. A replacement that used {1} would throw
        /// FormatException there.
        /// </summary>
        public string WarnUnclosedQuote { get; set; } = "A single quote is left open at line {0}. Content after that line may be misread in this diagram.";
        /// <summary>
        /// Describe fills this only when SourceMembers &gt; 0 and DrawnMembers &lt; SourceMembers,
        /// passing source then drawn. For example, 5 and 3 give "The source has 5
        /// procedures/functions but only 3 are drawn."
        /// </summary>
        public string WarnMemberCountGap { get; set; } = "The source has {0} procedures/functions but only {1} are drawn. Please check the comments and quotes in the source.";
        /// <summary>
        /// This has no placeholder. Describe puts it first in its list whenever the masking
        /// fallback was used.
        /// </summary>
        public string WarnMaskingFallback { get; set; } = "Comments could not be separated from code, so this diagram may be badly incomplete.";
        /// <summary>
        /// The node text begins with a warning sign, so a replacement decides for itself whether to
        /// keep it.
        /// </summary>
        public string WarnNodeMissing { get; set; } = "⚠ Part of the source could not be read";

        /// <summary>The save dialog's question.</summary>
        public string WarnSaveIncomplete { get; set; } = "Some content is missing from this diagram. Save it anyway?";

        /// <summary>
        /// This is the confirm button of the WarnSaveIncomplete dialog. WarnWhy opens the
        /// explanation.
        /// </summary>
        public string WarnSaveAnyway { get; set; } = "Save anyway";
        public string WarnWhy { get; set; } = "Why?";

        // --- label shortening (folding) ---
        /// <summary>Folded label hint — "{0} more"; the source text itself stays in full.</summary>
        public string FoldMore { get; set; } = "⊕ {0} more";

        /// <summary>Hover text on a folded label — "{0} hidden statements — turn off "Compact view" to see them all".</summary>
        public string FoldTooltip { get; set; } = "{0} hidden statements — turn off \"Compact view\" to see them all";

        /// <summary>Compact view checkbox.</summary>
        public string OptCompact { get; set; } = "Compact view";

        /// <summary>Large-diagram notice before drawing.</summary>
        public string BigConfirm { get; set; } = "This diagram has {0} boxes and {1} characters of source. It may take a while to draw.";

        /// <summary>ERD PK line truncation marker.</summary>
        public string ErdMorePk { get; set; } = "etc more_{0}_key_columns";

        // --- lightbox ---
        public string LightboxClose { get; set; } = "close";
        /// <summary>
        /// LightboxHint invites the click, and LightboxClose leaves the enlarged view.
        /// </summary>
        public string LightboxHint { get; set; } = "click to enlarge";

        // --- Column input/output diagram ---
        public string KindColumnIo { get; set; } = "Column IN/OUT";

        /// <summary>Section name ("Column IN/OUT" tab).</summary>
        public string SecColumnIo { get; set; } = "Column IN/OUT";

        /// <summary>
        /// ColColumnIn and ColColumnOut head the read and written column lists of the column IN/OUT
        /// table.
        /// </summary>
        public string ColColumnIn { get; set; } = "read columns";
        public string ColColumnOut { get; set; } = "written columns";
        public string ColColumnRole { get; set; } = "role";
        /// <summary>
        /// This is also the fallback of UnknownReason, so changing it changes both the column
        /// header and the text for unmapped kinds.
        /// </summary>
        public string ColColumnUnknown { get; set; } = "unknown";
        public string ColColumnNote { get; set; } = "note";
        /// <summary>
        /// This header sits over the raw SQL text an entry came from.
        /// </summary>
        public string ColIoRawFragment { get; set; } = "source text";

        // --- ColumnIoRole ---
        public string RoleProjection { get; set; } = "SELECT list";
        /// <summary>
        /// RoleName returns these role texts. Several default to SQL clause keywords, such as
        /// WHERE.
        /// </summary>
        public string RoleFilter { get; set; } = "WHERE";
        public string RoleJoin { get; set; } = "join";
        public string RoleOrder { get; set; } = "order";
        public string RoleGroup { get; set; } = "group";
        public string RoleInsertTarget { get; set; } = "INSERT target";
        public string RoleUpdateSet { get; set; } = "UPDATE SET";
        public string RoleMergeTarget { get; set; } = "MERGE target";
        public string RoleReturning { get; set; } = "RETURNING";
        /// <summary>
        /// This is returned for ColumnIoRole.ValueSource.
        /// </summary>
        public string RoleValueSource { get; set; } = "value source";

        // --- ColumnIoUnknownKind ---
        public string ColIoUnknownSelectStar { get; set; } = "all columns (unknown) — the dictionary could not be read";
        /// <summary>
        /// The texts from here to ColIoUnknownDictionaryUnavailable are returned by UnknownReason,
        /// one per named kind.
        /// </summary>
        public string ColIoUnknownDynamicSql { get; set; } = "dynamic SQL — decided at run time";
        public string ColIoUnknownInsertNoColumnList { get; set; } = "no target column list";
        public string ColIoUnknownRecordInsert { get; set; } = "a whole record is inserted";
        public string ColIoUnknownCteNotSupported { get; set; } = "WITH queries are not read yet";
        public string ColIoUnknownSubqueryOpaque { get; set; } = "could not link to the inline view inside";
        public string ColIoUnknownQualifierUnresolved { get; set; } = "this name does not resolve to a table";
        public string ColIoUnknownAmbiguousColumn { get; set; } = "the table of this column is unknown";
        public string ColIoUnknownCursorNotResolved { get; set; } = "the cursor declaration was not found";
        public string ColIoUnknownParseFailed { get; set; } = "this statement could not be read";
        /// <summary>
        /// Returned for TooLarge. The text says the analysis stopped, not that a column was found
        /// missing.
        /// </summary>
        public string ColIoUnknownTooLarge { get; set; } = "too large — stopped here";
        public string ColIoUnknownDictionaryUnavailable { get; set; } = "the column list could not be read";

        /// <summary>
        /// This names the group for columns whose table could not be resolved.
        /// </summary>
        public string ColIoTableUnknownBucket { get; set; } = "table unknown";
        /// <summary>
        /// Three counts fill this in order: total, read, unknown. For example, 10, 8 and 2 give "10
        /// SQL statements, 8 read · 2 unknown".
        /// </summary>
        public string ColIoCoverage { get; set; } = "{0} SQL statements, {1} read · {2} unknown";
        /// <summary>
        /// {0} is the number of entries not listed after the cut.
        /// </summary>
        public string ColIoTruncated { get; set; } = "... {0} more";
        /// <summary>
        /// This explains why a DELETE lists no written columns.
        /// </summary>
        public string ColIoDeleteNoColumns { get; set; } = "DELETE has no column-level write (it removes whole rows)";
        public string ColIoFromDictionary { get; set; } = "expanded from the dictionary";
        /// <summary>
        /// ColIoFromDictionary and ColIoSuspect mark a column as confirmed by the dictionary or as
        /// absent from it.
        /// </summary>
        public string ColIoSuspect { get; set; } = "not found in the dictionary";

        /// <summary>Tables present in one of the two CRUD judgments, but not in the other.</summary>
        public string ColIoDifferentFromTableIo { get; set; } = "tables that differ from the short table view";

        /// <summary>
        /// FilterRole, FilterTopN and FilterUnknownOnly are the labels of the column IN/OUT
        /// filters.
        /// </summary>
        public string FilterRole { get; set; } = "role";
        public string FilterTopN { get; set; } = "top";
        /// <summary>
        /// This is a plain label with no placeholder.
        /// </summary>
        public string FilterUnknownOnly { get; set; } = "unknown only";
    }
}

/*
 * Builds a display tree of PlsqlStructureItem nodes from PL/SQL source text. It does this in one
 * line-by-line pass with regular expressions, without a real parser. Local variables hold the scan
 * state: the current top-level unit, the current nested subprogram, the open section nodes, four
 * section flags and a stack of open control-flow nodes. Each line runs through an ordered chain of
 * checks, and the first check that matches adds a node and moves to the next line. Header lines
 * start new units and reset the state, and section keywords open DECLARE, BEGIN or EXCEPTION
 * nodes. Parameters, declarations, handlers, control flow and SQL statements go under whichever
 * node is open at that moment, and lines that match nothing are dropped.
 */
namespace MelraFen.UI.ViewModels;

/// <summary>
/// Analice código PL/SQL y devuelve un árbol de <see cref="PlsqlStructureItem"/> jerárquico:
/// nodos principales (procedure / function / package / trigger),
/// sub-nodos (nested procedure / function), y secciones, sentencias SQL y control lógico dentro.
/// </summary>
public static class PlsqlStructureAnalyzer
{
    /// <summary>Analice <paramref name="source"/> y devuelva la raíz colección del árbol jerárquico.</summary>
    public static System.Collections.ObjectModel.ObservableCollection<PlsqlStructureItem> Analyze(string source)
    {
        // The tree is returned even for empty input, so callers always get a non-null collection
        // that may be empty. Nodes are added to it when a header appears, or when a section
        // keyword appears before any header.
        var root = new System.Collections.ObjectModel.ObservableCollection<PlsqlStructureItem>();

        // Null, empty and whitespace-only sources all return the empty root without scanning.
        if (string.IsNullOrWhiteSpace(source))
            return root;

        // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines. The patterns anchored at
        // end of line allow whitespace before $, so those lines still match.
        var lines = source.Split('\n');

        // Estado
        PlsqlStructureItem? topNode   = null;          // nodo principal actual (ej. PACKAGE, PROCEDURE)
        // subNode is only set inside a package spec or body. While it is non-null it takes BEGIN,
        // EXCEPTION and parameter nodes, and undeclared-section declarations, in place of topNode.
        PlsqlStructureItem? subNode   = null;          // sub-procedure/function actual
        // declNode is set only by a standalone DECLARE line and is cleared by top-level and nested
        // headers. While it is set, cursors, types and DECLARE-section variables are placed under
        // it instead of under the current unit.
        PlsqlStructureItem? declNode  = null;          // nodo de sección DECLARE
        // WHEN handlers are added to this node only while inExceptions is true.
        PlsqlStructureItem? exchNode  = null;          // nodo de sección EXCEPTION
        // When no control node is open, CurrentChildren sends statements here. Headers and the
        // closing END of a nested subprogram set it back to null.
        PlsqlStructureItem? beginNode = null;          // sección BEGIN (para sentencias SQL)
        // inParamList is true from a header line that has '(' but no ')' until the line that
        // closes the list. In that span, lines are read as parameter declarations.
        bool               inParamList  = false;
        bool               inDeclare    = false;       // dentro de bloque DECLARE
        bool               inExceptions = false;       // dentro de sección EXCEPTION
        // Each section keyword sets exactly one of inDeclare, inBegin and inExceptions and clears
        // the other two. The control-flow and SQL step runs only while inBegin is true.
        bool               inBegin      = false;       // dentro de bloque BEGIN

        // Pila de control de flujo (IF, ELSIF, ELSE, LOOP, WHILE, FOR, CASE)
        var ctrlStack = new System.Collections.Generic.Stack<PlsqlStructureItem>();

        // Picks the collection that new control and SQL nodes go into. The order is: the innermost
        // open control node, then the BEGIN node, then the nested or top unit, then the root. For
        // example, an "UPDATE t ..." line after "IF a THEN" inside BEGIN lands under the IF node.
        System.Collections.ObjectModel.ObservableCollection<PlsqlStructureItem> CurrentChildren()
        {
            // The stack top is the innermost open IF, ELSIF, ELSE, loop or CASE, so statements
            // nest under it.
            if (ctrlStack.Count > 0)
                return ctrlStack.Peek().Children;
            if (beginNode is not null)
                return beginNode.Children;
            // A nested subprogram takes precedence over its package. With no unit open at all,
            // nodes fall through to the root.
            var cur = (PlsqlStructureItem?)subNode ?? topNode;
            return cur?.Children ?? root;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            // Line numbers stored on nodes are 1-based.
            int lineNum  = i + 1;
            string line  = lines[i];
            // trim feeds the blank and comment test, the control-flow and SQL patterns, and the
            // statement names. Headers, sections, declarations and parameters are matched against
            // the raw line, because RxParam, RxVar and RxWhen require leading whitespace.
            string trim  = line.TrimStart();

            // Only whole-line comments are skipped. A trailing "-- ..." stays on the line, and the
            // end-anchored patterns allow it.
            if (string.IsNullOrWhiteSpace(trim) || trim.StartsWith("--"))
                continue;

            // ---- 1. Encabezados de package ----
            var mPkg = RxPkg.Match(line);
            // Header checks run in the order package, procedure, function, trigger. Each header
            // pattern needs CREATE and may match anywhere in the line.
            if (mPkg.Success)
            {
                // Group 1 is the optional "BODY ", so whether it matched tells body from spec. For
                // example, "CREATE OR REPLACE PACKAGE BODY pkg_x IS" gives the name "pkg_x
                // (Body)".
                bool body = mPkg.Groups[1].Success;
                topNode = new PlsqlStructureItem
                {
                    Name       = mPkg.Groups[2].Value + (body ? " (Body)" : " (Spec)"),
                    Kind       = body ? "PACKAGE_BODY" : "PACKAGE_SPEC",
                    Line       = lineNum,
                    KindTag    = "PKG",
                    TagBrushKey = "PlsqlTag_Structural",
                    DefaultExpanded = true
                };
                // Every header adds a new root entry. Nodes from the previous unit stay in the
                // tree but receive no further children.
                root.Add(topNode);
                subNode    = null;
                beginNode  = null;
                declNode   = null;
                // Clearing the stack stops control nodes that are still open from the previous
                // unit from capturing statements of the new one.
                ctrlStack.Clear();
                // All flags are cleared, so an IS or AS ending the package header does not start
                // DECLARE mode. Package-level declarations are picked up by the package-variable
                // step instead.
                inParamList = inDeclare = inExceptions = inBegin = false;
                continue;
            }

            // ---- 2. Encabezados de procedure ----
            var mProc = RxProc.Match(line);
            if (mProc.Success)
            {
                // A standalone procedure becomes a new root entry. Any nested subprogram and open
                // section from the previous unit are dropped from the state.
                topNode = new PlsqlStructureItem
                {
                    Name    = mProc.Groups[1].Value,
                    Kind    = "PROCEDURE",
                    Line    = lineNum,
                    KindTag = "PRC",
                    TagBrushKey = "PlsqlTag_Structural",
                    DefaultExpanded = true
                };
                root.Add(topNode);
                subNode = null;
                beginNode = null;
                declNode = null;
                ctrlStack.Clear();
                // The header line decides the starting mode. "CREATE PROCEDURE p (" sets
                // inParamList. "CREATE PROCEDURE p IS" and "CREATE PROCEDURE p(a IN NUMBER) AS"
                // set inDeclare. A header with no '(' and no trailing IS/AS sets neither, and a
                // later IS/AS line turns on DECLARE mode.
                bool hasOpen  = line.Contains('(');
                bool hasClose = line.Contains(')');
                inParamList  = hasOpen && !hasClose;
                inDeclare    = (!hasOpen || hasClose) && RxIsAs.IsMatch(line);
                inExceptions = false;
                inBegin      = false;
                continue;
            }

            // ---- 3. Encabezados de function ----
            var mFunc = RxFunc.Match(line);
            if (mFunc.Success)
            {
                topNode = new PlsqlStructureItem
                {
                    Name    = mFunc.Groups[1].Value,
                    Kind    = "FUNCTION",
                    Line    = lineNum,
                    KindTag = "FUN",
                    TagBrushKey = "PlsqlTag_Structural",
                    DefaultExpanded = true
                };
                // Reads the return type from the header line. For example, "... FUNCTION f RETURN
                // VARCHAR2(30) IS" gives Detail "→ VARCHAR2(30)". When RETURN is on a later line,
                // the parameter step fills Detail instead while Detail is still empty.
                var retM = System.Text.RegularExpressions.Regex.Match(line, @"\bRETURN\s+([\w%$]+(?:\([^)]*\))?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (retM.Success) topNode.Detail = "→ " + retM.Groups[1].Value;
                root.Add(topNode);
                subNode = null;
                beginNode = null;
                declNode = null;
                ctrlStack.Clear();
                bool hasOpen  = line.Contains('(');
                bool hasClose = line.Contains(')');
                inParamList  = hasOpen && !hasClose;
                inDeclare    = (!hasOpen || hasClose) && RxIsAs.IsMatch(line);
                inExceptions = false;
                inBegin      = false;
                continue;
            }

            // ---- 4. Encabezados de trigger ----
            var mTrigger = RxTrig.Match(line);
            if (mTrigger.Success)
            {
                // A trigger header clears every flag. The trigger's own DECLARE, BEGIN and
                // EXCEPTION lines are then picked up by the section checks.
                topNode = new PlsqlStructureItem
                {
                    Name    = mTrigger.Groups[1].Value,
                    Kind    = "TRIGGER",
                    Line    = lineNum,
                    KindTag = "TRG",
                    TagBrushKey = "PlsqlTag_Structural",
                    DefaultExpanded = true
                };
                root.Add(topNode);
                subNode = null;
                beginNode = null;
                declNode = null;
                ctrlStack.Clear();
                inParamList = inDeclare = inExceptions = inBegin = false;
                continue;
            }

            // ---- DECLARE section ----
            if (RxDecl.IsMatch(line))
            {
                // DECLARE matches only when the keyword stands alone on its line, optionally
                // followed by a comment.
                declNode = new PlsqlStructureItem
                {
                    Name    = "DECLARE",
                    Kind    = "SECTION",
                    Line    = lineNum,
                    KindTag = "DCL",
                    TagBrushKey = "PlsqlTag_Section",
                    DefaultExpanded = false
                };
                // The DECLARE node attaches to topNode even inside a package with an open subNode.
                // With no unit open, as in an anonymous block, it goes to the root.
                if (topNode is not null) topNode.Children.Add(declNode);
                else root.Add(declNode);
                inDeclare = true; inBegin = false; inParamList = false; inExceptions = false;
                ctrlStack.Clear();
                continue;
            }

            // ---- BEGIN section ----
            if (RxBegin.IsMatch(line))
            {
                // BEGIN matches only when the keyword is alone on its line. A one-line "BEGIN
                // NULL; END;" is not treated as a section.
                beginNode = new PlsqlStructureItem
                {
                    Name    = "BEGIN",
                    Kind    = "SECTION",
                    Line    = lineNum,
                    KindTag = "BGN",
                    TagBrushKey = "PlsqlTag_Section",
                    DefaultExpanded = false
                };
                // The BEGIN node goes under the nested subprogram when one is open, else under the
                // top unit, else under the root.
                var beginParent = (PlsqlStructureItem?)subNode ?? topNode;
                if (beginParent is not null) beginParent.Children.Add(beginNode);
                else root.Add(beginNode);
                inDeclare = false; inBegin = true; inParamList = false; inExceptions = false;
                // Clearing the stack means control nodes are never carried across section
                // boundaries.
                ctrlStack.Clear();
                continue;
            }

            // ---- EXCEPTION section ----
            if (RxExcept.IsMatch(line))
            {
                // The EXCEPTION node replaces any earlier one, so handlers always go to the most
                // recent EXCEPTION section.
                exchNode = new PlsqlStructureItem
                {
                    Name    = "EXCEPTION",
                    Kind    = "SECTION",
                    Line    = lineNum,
                    KindTag = "EXC",
                    TagBrushKey = "PlsqlTag_Section",
                    DefaultExpanded = false
                };
                var exchParent = (PlsqlStructureItem?)subNode ?? topNode;
                if (exchParent is not null) exchParent.Children.Add(exchNode);
                else root.Add(exchNode);
                // With inBegin false, statements inside exception handlers are not recorded. Only
                // the WHEN lines become nodes.
                inDeclare = false; inExceptions = true; inParamList = false; inBegin = false;
                ctrlStack.Clear();
                continue;
            }

            // ---- Cierre de sub-procedure/function dentro de package ----
            var topKind = topNode?.Kind;
            // Inside a package, a named END closes the current nested subprogram.
            if (topKind is "PACKAGE_SPEC" or "PACKAGE_BODY")
            {
                // END procname; → cerrar sub-nodo
                var mEndSubPre = RxEndSub.Match(line);
                // "END calc_total;" captures calc_total and closes the sub-node. "END;" has no
                // name and does not match. "END IF;", "END LOOP;" and "END CASE;" are excluded by
                // the pattern's lookahead.
                if (mEndSubPre.Success && !Keywords.Contains(mEndSubPre.Groups[1].Value))
                {
                    // topNode is kept, so the next subprogram header attaches to the same package.
                    subNode = null;
                    beginNode = null;
                    ctrlStack.Clear();
                    inParamList = inDeclare = inExceptions = inBegin = false;
                    continue;
                }
            }
            // parent is read after the possible close, so a line right after "END sub;" is
            // attributed to the package itself.
            var parent = (PlsqlStructureItem?)subNode ?? topNode;

            // ---- Detectar nested PROCEDURE/FUNCTION dentro de package body ----
            topKind = topNode?.Kind;
            if (topKind is "PACKAGE_SPEC" or "PACKAGE_BODY")
            {
                // RxSubProc accepts a bare "PROCEDURE name" at the start of a line. Lines starting
                // with CREATE were already taken by the header checks, so only package members
                // reach here.
                var mSubProc = RxSubProc.Match(line);
                if (mSubProc.Success && !Keywords.Contains(mSubProc.Groups[1].Value))
                {
                    subNode = new PlsqlStructureItem
                    {
                        Name    = mSubProc.Groups[1].Value,
                        Kind    = "PROCEDURE",
                        Line    = lineNum,
                        TagBrushKey = "PlsqlTag_Structural",
                        DefaultExpanded = true
                    };
                    subNode.KindTag = mSubProc.Groups[1].Value.Length > 0 ? "PRC" : "PRC";
                    // topNode is non-null here because its Kind matched one of the package kinds.
                    topNode!.Children.Add(subNode);
                    beginNode = null;
                    declNode = null;
                    ctrlStack.Clear();
                    // Same mode rules as a top-level header. A spec line "PROCEDURE p(a IN
                    // NUMBER);" has both parentheses and no IS/AS, so it leaves every flag false
                    // and later package variables are still recognized.
                    bool hasOpen  = line.Contains('(');
                    bool hasClose = line.Contains(')');
                    inParamList  = hasOpen && !hasClose;
                    inDeclare    = (!hasOpen || hasClose) && RxIsAs.IsMatch(line);
                    inExceptions = false;
                    inBegin      = false;
                    continue;
                }
                var mSubFunc = RxSubFunc.Match(line);
                if (mSubFunc.Success && !Keywords.Contains(mSubFunc.Groups[1].Value))
                {
                    subNode = new PlsqlStructureItem
                    {
                        Name    = mSubFunc.Groups[1].Value,
                        Kind    = "FUNCTION",
                        Line    = lineNum,
                        TagBrushKey = "PlsqlTag_Structural",
                        DefaultExpanded = true
                    };
                    subNode.KindTag = mSubFunc.Groups[1].Value.Length > 0 ? "FUN" : "FUN";
                    // Same RETURN extraction as for a standalone function, applied to the nested
                    // one.
                    var retM = System.Text.RegularExpressions.Regex.Match(line, @"\bRETURN\s+([\w%$]+(?:\([^)]*\))?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (retM.Success) subNode.Detail = "→ " + retM.Groups[1].Value;
                    topNode!.Children.Add(subNode);
                    beginNode = null;
                    declNode = null;
                    ctrlStack.Clear();
                    bool hasOpen  = line.Contains('(');
                    bool hasClose = line.Contains(')');
                    inParamList  = hasOpen && !hasClose;
                    inDeclare    = (!hasOpen || hasClose) && RxIsAs.IsMatch(line);
                    inExceptions = false;
                    inBegin      = false;
                    continue;
                }
            }

            // ---- 6. Declaración de variable / constante a nivel de package ----
            topKind = topNode?.Kind;
            // Package-level variables are taken in a spec even while a subNode is set, but in a
            // body only while no sub-node is open. In both cases the scan must also be outside
            // BEGIN, DECLARE and a parameter list.
            if (topKind is "PACKAGE_SPEC" or "PACKAGE_BODY" && (subNode == null || topKind is "PACKAGE_SPEC") && !inBegin && !inDeclare && !inParamList)
            {
                var mVar = RxVar.Match(line);
                // RxVar group 1 is the name, group 2 marks CONSTANT and group 3 is the type. For
                // example, "  g_limit CONSTANT NUMBER := 10;" gives a CONSTANT node named g_limit
                // with Detail NUMBER.
                if (mVar.Success && !Keywords.Contains(mVar.Groups[1].Value))
                {
                    bool isConst = mVar.Groups[2].Success;
                    topNode!.Children.Add(new PlsqlStructureItem
                    {
                        Name    = mVar.Groups[1].Value,
                        Detail  = mVar.Groups[3].Value,
                        Kind    = isConst ? "CONSTANT" : "VARIABLE",
                        Line    = lineNum,
                        KindTag = isConst ? "CNS" : "VAR",
                        TagBrushKey = "PlsqlTag_Declaration",
                        DefaultExpanded = false
                    });
                    continue;
                }
            }

            // ---- Parámetros de procedure/function (dentro de paréntesis de parámetros) ----
            if (inParamList && parent is not null)
            {
                // For example, "    p_id IN NUMBER," captures the name p_id, the mode IN and the
                // type NUMBER, and gives Detail "[IN] NUMBER".
                var mParam = RxParam.Match(line);
                if (mParam.Success && !Keywords.Contains(mParam.Groups[1].Value))
                {
                    // The mode is uppercased and doubled spaces are collapsed, so "in  out" is
                    // shown as "IN OUT".
                    var n = mParam.Groups[2].Value.ToUpperInvariant().Replace("  ", " ");
                    parent.Children.Add(new PlsqlStructureItem
                    {
                        Name    = mParam.Groups[1].Value,
                        Detail  = $"[{n}] {mParam.Groups[3].Value}",
                        Kind    = "PARAMETER",
                        Line    = lineNum,
                        KindTag = "   ",
                        TagBrushKey = "PlsqlTag_Declaration",
                        DefaultExpanded = false
                    });
                    // A parameter line without ')' keeps the list open for the next line.
                    if (!line.Contains(')')) continue;
                    inParamList = false;
                    // The closing line may also carry RETURN. For example, "  p_b OUT DATE) RETURN
                    // NUMBER IS" adds p_b, sets Detail "→ NUMBER" and, because of the trailing IS,
                    // switches to DECLARE mode.
                    if (parent.Kind == "FUNCTION" && string.IsNullOrEmpty(parent.Detail))
                    {
                        var retP = System.Text.RegularExpressions.Regex.Match(line, @"\bRETURN\s+([\w%$]+(?:\([^)]*\))?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (retP.Success) parent.Detail = "→ " + retP.Groups[1].Value;
                    }
                    if (RxIsAs.IsMatch(line)) inDeclare = true;
                    continue;
                }
                else if (line.Contains(')') || RxIsAs.IsMatch(line))
                {
                    // This branch handles a line that closes the list without declaring a
                    // parameter. For example, ") RETURN BOOLEAN" sets Detail "→ BOOLEAN" and falls
                    // through. A following "IS" line then turns on inDeclare through the IS/AS
                    // check further down.
                    inParamList = false;
                    // Extraer tipo de retorno de FUNCTION
                    var fnParent = (PlsqlStructureItem?)subNode ?? topNode;
                    if (fnParent?.Kind == "FUNCTION" && string.IsNullOrEmpty(fnParent.Detail))
                    {
                        // Leer "RETURN type" de la misma línea
                        var returnMatch = System.Text.RegularExpressions.Regex.Match(line, @"\bRETURN\s+([\w%$]+(?:\([^)]*\))?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (returnMatch.Success)
                            fnParent.Detail = "→ " + returnMatch.Groups[1].Value;
                    }
                    // A line ending in IS or AS is consumed here. Any other closing line continues
                    // through the later checks.
                    if (RxIsAs.IsMatch(line)) { inDeclare = true; continue; }
                }
            }

            // ---- 8. Sección DECLARE ----
            // Variables y cursores se añaden a declNode (si existe) sino a parent.children
            var declParent = (PlsqlStructureItem?)declNode ?? parent;

            // The cursor check is not gated on inDeclare, so any line matching "CURSOR name IS"
            // after a unit header is recorded, e.g. "  CURSOR c_emp IS SELECT ..." gives c_emp.
            var mCursor = RxCursor.Match(line);
            if (mCursor.Success && parent is not null)
            {
                // declParent is non-null here because parent is non-null.
                declParent!.Children.Add(new PlsqlStructureItem
                {
                    Name    = mCursor.Groups[1].Value,
                    Kind    = "CURSOR",
                    Line    = lineNum,
                    KindTag = "CUR",
                    TagBrushKey = "PlsqlTag_Declaration",
                    DefaultExpanded = false
                });
                continue;
            }

            // "  TYPE t_tab IS TABLE OF NUMBER;" gives a TYPE node named t_tab.
            var mType = RxType.Match(line);
            if (mType.Success && !Keywords.Contains(mType.Groups[1].Value) && parent is not null)
            {
                declParent!.Children.Add(new PlsqlStructureItem
                {
                    Name    = mType.Groups[1].Value,
                    Kind    = "TYPE",
                    Line    = lineNum,
                    KindTag = "TYP",
                    TagBrushKey = "PlsqlTag_Declaration",
                    DefaultExpanded = false
                });
                continue;
            }

            // ---- 9. Manejo de EXCEPTION (dentro de sección EXCEPTION) ----
            if (inExceptions && exchNode is not null)
            {
                // "  WHEN NO_DATA_FOUND THEN" gives "WHEN NO_DATA_FOUND", and "  WHEN e1 OR e2
                // THEN" gives "WHEN e1 OR e2". Handlers are flat children of the EXCEPTION node.
                var mWhen = RxWhen.Match(line);
                if (mWhen.Success)
                {
                    exchNode.Children.Add(new PlsqlStructureItem
                    {
                        Name    = "WHEN " + mWhen.Groups[1].Value.Trim(),
                        Kind    = "EXCEPTION_HANDLER",
                        Line    = lineNum,
                        KindTag = "WHN",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    });
                    continue;
                }
            }

            // ---- 10. Variables/constantes en sección DECLARE ----
            if (inDeclare && parent is not null)
            {
                // Only lines indented by 2 to 6 whitespace characters qualify, because of RxVar's
                // anchor. A deeper-indented declaration is not matched.
                var mVarD = RxVar.Match(line);
                if (mVarD.Success && !Keywords.Contains(mVarD.Groups[1].Value))
                {
                    bool isConst = mVarD.Groups[2].Success;
                    declParent!.Children.Add(new PlsqlStructureItem
                    {
                        Name    = mVarD.Groups[1].Value,
                        Detail  = mVarD.Groups[3].Value,
                        Kind    = isConst ? "CONSTANT" : "VARIABLE",
                        Line    = lineNum,
                        KindTag = isConst ? "CNS" : "VAR",
                        TagBrushKey = "PlsqlTag_Declaration",
                        DefaultExpanded = false
                    });
                    continue;
                }
            }

            // ---- 11. IS / AS en header sin paréntesis de parámetros → inicio de declaraciones ----
            if (!inParamList && !inDeclare && !inBegin && parent is not null && RxIsAs.IsMatch(line))
                inDeclare = true;

            // ---- 12. Control de flujo lógico (dentro de BEGIN) — solo si ningún gate anterior lo capturó ----
            if (inBegin)
            {
                // END IF
                if (RxEndIf.IsMatch(trim))
                {
                    // Only the top IF, ELSIF or ELSE frame is popped. ELSIF and ELSE replace the
                    // earlier branch, so one frame closes the whole IF.
                    if (ctrlStack.Count > 0 &&
                           ctrlStack.Peek().Kind is "IF" or "ELSIF" or "ELSE")
                        ctrlStack.Pop();
                    // The END IF line is consumed whether or not a frame was popped.
                    continue;
                }

                // END LOOP / END CASE
                if (RxEndLoop.IsMatch(trim))
                {
                    // END LOOP pops only when a WHILE, FOR or simple loop frame is on top of the
                    // stack.
                    if (ctrlStack.Count > 0 &&
                           ctrlStack.Peek().Kind is "WHILE_LOOP" or "FOR_LOOP" or "SIMPLE_LOOP")
                        ctrlStack.Pop();
                    continue;
                }
                if (RxEndCase.IsMatch(trim))
                {
                    // Every CASE frame on top of the stack is popped, stopping at the first frame
                    // of another kind. For example, a stack of LOOP, CASE, CASE becomes just LOOP.
                    while (ctrlStack.Count > 0 && ctrlStack.Peek().Kind == "CASE")
                        ctrlStack.Pop();
                    continue;
                }

                // ELSIF
                var mElsif = RxElsif.Match(trim);
                // An ELSIF or ELSE first closes the preceding branch, then adds its own node to
                // the enclosing collection. This keeps IF, ELSIF and ELSE as siblings.
                if (mElsif.Success)
                {
                    if (ctrlStack.Count > 0 &&
                           ctrlStack.Peek().Kind is "IF" or "ELSIF" or "ELSE")
                        ctrlStack.Pop();
                    // The node name is the condition, e.g. "ELSIF x > 5 THEN" gives "x > 5". THEN
                    // must end the line for this to match.
                    var node = new PlsqlStructureItem
                    {
                        Name = mElsif.Groups[1].Value.Trim(),
                        Kind = "ELSIF",
                        Line = lineNum,
                        KindTag = "ELF",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // ELSE
                if (RxElse.IsMatch(trim))
                {
                    // ELSE must stand alone on its line. When a CASE frame is on top, nothing is
                    // popped and the ELSE node nests under the CASE.
                    if (ctrlStack.Count > 0 &&
                           ctrlStack.Peek().Kind is "IF" or "ELSIF" or "ELSE")
                        ctrlStack.Pop();
                    var node = new PlsqlStructureItem
                    {
                        Name = "ELSE",
                        Kind = "ELSE",
                        Line = lineNum,
                        KindTag = "ELS",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // IF
                var mIf = RxIf.Match(trim);
                // Only an IF whose THEN ends the line opens a frame, e.g. "IF v_cnt = 0 THEN"
                // gives "v_cnt = 0". A one-line "IF a THEN b; END IF;" adds no node.
                if (mIf.Success)
                {
                    var node = new PlsqlStructureItem
                    {
                        Name = mIf.Groups[1].Value.Trim(),
                        Kind = "IF",
                        Line = lineNum,
                        KindTag = "IF ",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // WHILE LOOP
                var mWhile = RxWhile.Match(trim);
                // "WHILE i < 10 LOOP" gives a WHILE_LOOP named "i < 10".
                if (mWhile.Success)
                {
                    var node = new PlsqlStructureItem
                    {
                        Name = mWhile.Groups[1].Value.Trim(),
                        Kind = "WHILE_LOOP",
                        Line = lineNum,
                        KindTag = "WHL",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // FOR ... IN ... LOOP
                var mForIn = RxForIn.Match(trim);
                // "FOR r IN c_emp LOOP" gives Name r and Detail c_emp. "FOR i IN 1..10 LOOP" gives
                // i and "1..10".
                if (mForIn.Success)
                {
                    var node = new PlsqlStructureItem
                    {
                        Name = mForIn.Groups[1].Value.Trim(),
                        Detail = mForIn.Groups[2].Value.Trim(),
                        Kind = "FOR_LOOP",
                        Line = lineNum,
                        KindTag = "FOR",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // LOOP (simple)
                if (RxLoop.IsMatch(trim))
                {
                    // Only a bare LOOP line opens a simple loop. Lines ending in LOOP after WHILE
                    // or FOR were already taken by the checks above.
                    var node = new PlsqlStructureItem
                    {
                        Name = "LOOP",
                        Kind = "SIMPLE_LOOP",
                        Line = lineNum,
                        KindTag = "LUP",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // CASE
                if (RxCase.IsMatch(trim) && !RxEndCase.IsMatch(trim))
                {
                    // The CASE node is pushed as a frame, but its WHEN lines match no pattern in
                    // this step and produce no nodes.
                    var node = new PlsqlStructureItem
                    {
                        Name = "CASE",
                        Kind = "CASE",
                        Line = lineNum,
                        KindTag = "CSE",
                        TagBrushKey = "PlsqlTag_Control",
                        DefaultExpanded = true
                    };
                    CurrentChildren().Add(node);
                    ctrlStack.Push(node);
                    continue;
                }

                // ---- SQL statements ----
                var children = CurrentChildren();

                // The SQL checks are tried in a fixed order and the first match wins. WITH is
                // counted as a SELECT.
                if (RxSelect.IsMatch(trim))
                {
                    // Cap builds the label from the statement text. A line of 45 characters or
                    // fewer loses trailing semicolons and whitespace, e.g. "SELECT 1 INTO v FROM
                    // dual;" becomes "SELECT 1 INTO v FROM dual". A longer line is cut to its
                    // first 45 characters and gets "…" appended.
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_SELECT", Line = lineNum, KindTag = "SEL", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxInsert.IsMatch(trim))
                {
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_INSERT", Line = lineNum, KindTag = "INS", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxUpdate.IsMatch(trim))
                {
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_UPDATE", Line = lineNum, KindTag = "UPD", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxDelete.IsMatch(trim))
                {
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_DELETE", Line = lineNum, KindTag = "DEL", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxMerge.IsMatch(trim))
                {
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_MERGE", Line = lineNum, KindTag = "MRG", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxExecImm.IsMatch(trim))
                {
                    // EXECUTE IMMEDIATE, COMMIT and ROLLBACK get fixed names instead of the line
                    // text.
                    children.Add(new PlsqlStructureItem { Name = "EXECUTE IMMEDIATE", Kind = "SQL_EXEC_IMM", Line = lineNum, KindTag = "XIM", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxCommit.IsMatch(trim))
                {
                    children.Add(new PlsqlStructureItem { Name = "COMMIT", Kind = "SQL_COMMIT", Line = lineNum, KindTag = "CMT", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxRollback.IsMatch(trim))
                {
                    children.Add(new PlsqlStructureItem { Name = "ROLLBACK", Kind = "SQL_ROLLBACK", Line = lineNum, KindTag = "RLB", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxRaise.IsMatch(trim))
                {
                    // RAISE statements keep their text via Cap, so "RAISE e_invalid;" is shown as
                    // "RAISE e_invalid".
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_RAISE", Line = lineNum, KindTag = "RSE", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                if (RxReturn.IsMatch(trim))
                {
                    // Inside BEGIN, RETURN is recorded as a statement. This is separate from the
                    // RETURN type read from function headers.
                    children.Add(new PlsqlStructureItem { Name = Cap(trim), Kind = "SQL_RETURN", Line = lineNum, KindTag = "RET", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                var mOpenC = RxOpenCur.Match(trim);
                if (mOpenC.Success)
                {
                    // Cursor operations are named by the cursor alone. For example, "OPEN c_emp;"
                    // and "FETCH c_emp INTO r;" both give c_emp.
                    children.Add(new PlsqlStructureItem { Name = mOpenC.Groups[1].Value, Kind = "SQL_OPEN", Line = lineNum, KindTag = "OPN", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                var mFetchC = RxFetchCur.Match(trim);
                if (mFetchC.Success)
                {
                    children.Add(new PlsqlStructureItem { Name = mFetchC.Groups[1].Value, Kind = "SQL_FETCH", Line = lineNum, KindTag = "FCH", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
                var mCloseC = RxCloseCur.Match(trim);
                if (mCloseC.Success)
                {
                    children.Add(new PlsqlStructureItem { Name = mCloseC.Groups[1].Value, Kind = "SQL_CLOSE", Line = lineNum, KindTag = "CLS", TagBrushKey = "PlsqlTag_SqlExec", DefaultExpanded = false });
                    continue;
                }
            }
        }

        // The tree is returned once all lines are scanned. Control frames still open at the end
        // are simply left in place.
        return root;
    }

    /// <summary>Truncate string to max length, adding ellipsis if needed.</summary>
    private static string Cap(string s, int max = 45) =>
        s.Length <= max ? s.TrimEnd(';').Trim() : s[..max].TrimEnd() + "…";

    // ---- Regex ----
    private static readonly System.Text.RegularExpressions.Regex RxPkg =
        new(@"\bCREATE\s+(?:OR\s+REPLACE\s+)?PACKAGE\s+(BODY\s+)?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The header patterns share one shape: CREATE, an optional OR REPLACE, the keyword, then the
    /// name captured in group 1. They are not anchored to the line start.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxProc =
        new(@"\bCREATE\s+(?:OR\s+REPLACE\s+)?PROCEDURE\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxFunc =
        new(@"\bCREATE\s+(?:OR\s+REPLACE\s+)?FUNCTION\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxTrig =
        new(@"\bCREATE\s+(?:OR\s+REPLACE\s+)?TRIGGER\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The nested forms have no CREATE and must start the line after optional whitespace. They are
    /// consulted only while a package is the top unit.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxSubProc =
        new(@"^\s*PROCEDURE\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxSubFunc =
        new(@"^\s*FUNCTION\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The cursor name must be followed by IS, so "CURSOR c(p NUMBER) IS" with a parameter list
    /// does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxCursor =
        new(@"\bCURSOR\s+(\w+)\s+IS\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxType =
        new(@"\bTYPE\s+(\w+)\s+IS\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// At least one leading whitespace character is required. "IN\s+OUT" is tried before "IN", so
    /// "IN OUT" is captured whole.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxParam =
        new(@"^\s+(\w+)\s+(IN\s+OUT|IN|OUT)\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The indent must be 2 to 6 whitespace characters. The type may include '%', '$' and '.' plus
    /// an optional numeric size such as "(10,2)". It must be followed by ":=", DEFAULT or ';'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxVar =
        new(@"^\s{2,6}(\w+)\s+(?:(CONSTANT)\s+)?(\w[\w%$.]*(?:\([\d,\s]+\))?)\s*(?::=|DEFAULT|;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The lazy group stops at the first THEN, and the line must be indented.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxWhen =
        new(@"^\s+WHEN\s+([\w\s]+?)\s+THEN\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Section keywords must be the only token on the line apart from a trailing comment.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxBegin =
        new(@"^\s*BEGIN\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxDecl =
        new(@"^\s*DECLARE\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxExcept =
        new(@"^\s*EXCEPTION\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Control de flujo
    private static readonly System.Text.RegularExpressions.Regex RxIf =
        new(@"^\s*IF\s+(.+?)\s+THEN\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The lazy condition group stops at the last " THEN" before the end of the line, because $
    /// forces THEN to be the final token.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxElsif =
        new(@"^\s*ELSIF\s+(.+?)\s+THEN\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxElse =
        new(@"^\s*ELSE\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// \b lets "END IF;" match while rejecting a longer word that merely starts with IF.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxEndIf =
        new(@"^\s*END\s+IF\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxWhile =
        new(@"^\s*WHILE\s+(.+?)\s+LOOP\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 is the loop variable and group 2 is everything between IN and the final LOOP.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxForIn =
        new(@"^\s*FOR\s+(\w+)\s+IN\s+(.+?)\s+LOOP\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxLoop =
        new(@"^\s*LOOP\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxEndLoop =
        new(@"^\s*END\s+LOOP\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Any line starting with CASE opens a frame. The END CASE check runs earlier, so it never
    /// reaches here.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxCase =
        new(@"^\s*CASE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxEndCase =
        new(@"^\s*END\s+CASE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // SQL statements
    private static readonly System.Text.RegularExpressions.Regex RxSelect =
        new(@"^\s*(?:SELECT|WITH)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Statement patterns match only at the start of the trimmed line, so an assignment such as "v
    /// := (SELECT ...)" is not counted.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxInsert =
        new(@"^\s*INSERT\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxUpdate =
        new(@"^\s*UPDATE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxDelete =
        new(@"^\s*DELETE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxMerge =
        new(@"^\s*MERGE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxExecImm =
        new(@"^\s*EXECUTE\s+IMMEDIATE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxCommit =
        new(@"^\s*COMMIT\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxRollback =
        new(@"^\s*ROLLBACK\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxRaise =
        new(@"^\s*RAISE\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxReturn =
        new(@"^\s*RETURN\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The cursor operation patterns capture the first identifier after the keyword.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxOpenCur =
        new(@"^\s*OPEN\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxFetchCur =
        new(@"^\s*FETCH\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex RxCloseCur =
        new(@"^\s*CLOSE\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// IS or AS must be the last word on the line, ignoring a trailing comment. "FUNCTION f RETURN
    /// NUMBER IS" matches, but "IF x IS NULL THEN" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxIsAs =
        new(@"\b(?:IS|AS)\s*(?:--.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookahead excludes END IF, END LOOP and END CASE, and ';' is required after the name.
    /// "END pkg_x;" matches, while "END;" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxEndSub =
        new(@"^\s*END\s+(?!IF\b|LOOP\b|CASE\b)(\w+)\s*;", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// This is a case-insensitive set of reserved words used to reject captured names. For example,
    /// "  RETURN v_total;" in a declare section would otherwise match RxVar with the name RETURN.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Keywords =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "SELECT","FROM","WHERE","AND","OR","INSERT","UPDATE","DELETE","BEGIN","END",
            "IF","THEN","ELSE","ELSIF","LOOP","EXIT","WHEN","EXCEPTION","DECLARE","RETURN",
            "COMMIT","ROLLBACK","RAISE","NULL","TRUE","FALSE","IS","AS","NOT","IN","OUT",
            "TYPE","CURSOR","OPEN","CLOSE","FETCH","INTO","USING","EXECUTE","IMMEDIATE",
            "FORALL","BULK","COLLECT","PACKAGE","BODY","CREATE","REPLACE","TRIGGER","TABLE",
        };
}

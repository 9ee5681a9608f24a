/*
 * Represents one node of a PL/SQL outline tree, holding a name, a detail, a kind string, a source
 * line and child nodes, and derives its display text from Kind. Tag and TagCategory map Kind to a
 * short bracket label and to one of five groups. DisplayDetail returns Detail for most nodes, but
 * for SECTION nodes it returns counts built by walking the descendants through CountDesc.
 * EducationalTooltip passes a resource key, a Korean template and this node's fields to L.F or L.T
 * for each kind. The setters raise no PropertyChanged, so derived text only shows the values
 * present when the view reads it.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelraFen.UI.Themes;

namespace MelraFen.UI.ViewModels;

public class PlsqlStructureItem : ObservableObject
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// A value of zero or less makes LineText blank, and the default tooltip then shows the raw
    /// number.
    /// </summary>
    public int Line { get; set; }
    /// <summary>
    /// The collection is get-only, so callers add to this same instance; every count in the
    /// summaries comes from walking it.
    /// </summary>
    public ObservableCollection<PlsqlStructureItem> Children { get; } = new();

    public string KindTag { get; set; } = "";
    public string TagBrushKey { get; set; } = "";
    public bool DefaultExpanded { get; set; }

    /// <summary>
    /// Every non-empty label is five characters including the brackets, which is why "[IF ]" and
    /// "[?  ]" are padded. PARAMETER has no label, and SECTION picks its label from Name rather
    /// than Kind.
    /// </summary>
    public string Tag => Kind switch
    {
        "PACKAGE_SPEC" or "PACKAGE_BODY" => "[PKG]",
        "PROCEDURE" => "[PRC]",
        "FUNCTION" => "[FUN]",
        "TRIGGER" => "[TRG]",
        "CURSOR" => "[CUR]",
        "TYPE" => "[TYP]",
        "VARIABLE" => "[VAR]",
        "CONSTANT" => "[CNS]",
        "PARAMETER" => "",
        "EXCEPTION_HANDLER" => "[WHN]",
        "SECTION" => Name switch { "DECLARE" => "[DCL]", "BEGIN" => "[BGN]", "EXCEPTION" => "[EXC]", _ => "[SEC]" },
        "IF" => "[IF ]",
        "ELSIF" => "[ELF]",
        "ELSE" => "[ELS]",
        "WHILE_LOOP" => "[WHL]",
        "FOR_LOOP" => "[FOR]",
        "SIMPLE_LOOP" => "[LUP]",
        "CASE" => "[CSE]",
        "SQL_SELECT" => "[SEL]",
        "SQL_INSERT" => "[INS]",
        "SQL_UPDATE" => "[UPD]",
        "SQL_DELETE" => "[DEL]",
        "SQL_MERGE" => "[MRG]",
        "SQL_EXEC_IMM" => "[XIM]",
        "SQL_COMMIT" => "[CMT]",
        "SQL_ROLLBACK" => "[RLB]",
        "SQL_RAISE" => "[RSE]",
        "SQL_RETURN" => "[RET]",
        "SQL_OPEN" => "[OPN]",
        "SQL_FETCH" => "[FCH]",
        "SQL_CLOSE" => "[CLS]",
        _ => "[?  ]"
    };

    /// <summary>
    /// Any kind not listed here falls into SqlExec, including an unknown or empty Kind. For
    /// example, Kind "" gives "SqlExec" here while Tag gives "[?  ]".
    /// </summary>
    public string TagCategory => Kind switch
    {
        "PACKAGE_SPEC" or "PACKAGE_BODY" or "PROCEDURE" or "FUNCTION" or "TRIGGER" => "Structural",
        "SECTION" => "Section",
        "PARAMETER" or "VARIABLE" or "CONSTANT" or "TYPE" or "CURSOR" => "Declaration",
        "IF" or "ELSIF" or "ELSE" or "WHILE_LOOP" or "FOR_LOOP" or "SIMPLE_LOOP" or "CASE" or "EXCEPTION_HANDLER" => "Control",
        _ => "SqlExec"
    };

    public string LineText => Line > 0 ? Line.ToString() : "";

    public bool IsSection => Kind == "SECTION";

    public string DisplayDetail => IsSection ? SectionSummary() : Detail;

    /// <summary>
    /// Counts matching descendants depth-first, never this node itself, so a leaf returns 0.
    /// </summary>
    private int CountDesc(Func<PlsqlStructureItem, bool> pred)
    {
        int count = 0;
        foreach (var c in Children)
        {
            if (pred(c)) count++;
            // The recursion runs whether or not the child matched, so matches nested under
            // non-matching nodes still count. For example, SECTION → IF → SQL_SELECT gives 2 for
            // the predicate "IF or SQL_SELECT".
            count += c.CountDesc(pred);
        }
        return count;
    }

    private string SectionSummary()
    {
        switch (Name)
        {
            case "DECLARE":
                {
                    int cursors = CountDesc(c => c.Kind == "CURSOR");
                    // TYPE entries are counted together with variables and constants in the "var"
                    // figure.
                    int vars = CountDesc(c => c.Kind is "VARIABLE" or "CONSTANT" or "TYPE");
                    return L.F("PlsqlSummary_Declare", "{0} cursor · {1} var", cursors, vars);
                }
            case "EXCEPTION":
                {
                    int handlers = CountDesc(c => c.Kind == "EXCEPTION_HANDLER");
                    return L.F("PlsqlSummary_Exception", "{0} handlers", handlers);
                }
            // BEGIN and any other section name get the statement summary.
            default:
                {
                    return BeginSummary();
                }
        }
    }

    private string BeginSummary()
    {
        // The ordinal prefix match is case-sensitive and covers every SQL_ kind, including COMMIT,
        // RAISE, RETURN, OPEN, FETCH and CLOSE.
        int sql = CountDesc(c => c.Kind.StartsWith("SQL_", StringComparison.Ordinal));
        int branch = CountDesc(c => c.Kind is "IF" or "ELSIF" or "ELSE" or "CASE");
        int loop = CountDesc(c => c.Kind is "WHILE_LOOP" or "FOR_LOOP" or "SIMPLE_LOOP");
        // The kind sets are disjoint, so the first figure is a plain sum with no double counting.
        // For example, 3 SQL, 2 branch and 1 loop node give "6 stmts · 3 SQL · 2 branch · 1 loop".
        return L.F("PlsqlSummary_Begin", "{0} stmts · {1} SQL · {2} branch · {3} loop",
            sql + branch + loop, sql, branch, loop);
    }

    public string EducationalTooltip
    {
        get
        {
            switch (Kind)
            {
                case "PROCEDURE":
                    return L.F("PlsqlTip_Procedure", "프로시저: {0}\n\nSQL 명령을 한 이름으로 묶어 저장해요.\n→ 클릭하면 해당 줄로 이동", Name);
                case "FUNCTION":
                    return L.F("PlsqlTip_Function", "함수: {0}\n\n값을 계산해서 RETURN 으로 돌려주는 블록이에요.\n→ 클릭하면 해당 줄로 이동", Name);
                case "TRIGGER":
                    return L.F("PlsqlTip_Trigger", "트리거: {0}\n\nINSERT / UPDATE / DELETE 이벤트에 자동 실행돼요.\n→ 클릭하면 해당 줄로 이동", Name);
                case "PACKAGE_SPEC":
                    // Strips the " (Spec)" suffix from Name wherever it occurs, so "PKG_A (Spec)"
                    // is shown as "PKG_A"; the body case below does the same with " (Body)".
                    return L.F("PlsqlTip_PackageSpec", "패키지 선언부: {0}\n\n패키지가 제공하는 기능의 목차예요.", Name.Replace(" (Spec)", ""));
                case "PACKAGE_BODY":
                    return L.F("PlsqlTip_PackageBody", "패키지 구현부: {0}\n\n선언부에서 정의한 기능의 실제 코드예요.", Name.Replace(" (Body)", ""));
                case "CURSOR":
                    return L.F("PlsqlTip_Cursor", "커서: {0}\n\nSELECT 결과를 한 줄씩 읽는 책갈피예요.", Name);
                case "TYPE":
                    return L.F("PlsqlTip_Type", "사용자 정의 타입: {0}\n\n데이터를 담는 새 구조를 만들어요.", Name);
                case "VARIABLE":
                    return L.F("PlsqlTip_Variable", "변수: {0}  ({1})\n\n값을 잠시 저장해두는 메모장이에요.", Name, Detail);
                case "CONSTANT":
                    return L.F("PlsqlTip_Constant", "상수: {0}  ({1})\n\n한 번 정하면 바꿀 수 없는 고정된 값이에요.", Name, Detail);
                case "PARAMETER":
                    return L.F("PlsqlTip_Parameter", "파라미터: {0}\n{1}\n\n프로시저/함수를 호출할 때 전달하는 값이에요.", Name, Detail);
                case "EXCEPTION_HANDLER":
                    return L.F("PlsqlTip_ExceptionHandler", "예외 처리: {0}\n\n오류가 났을 때 어떻게 할지 처리하는 코드예요.", Name);
                case "SECTION":
                    if (Name == "DECLARE") return L.T("PlsqlTip_SectionDeclare", "DECLARE 블록\n\n변수·커서를 선언하는 곳이에요.");
                    if (Name == "BEGIN") return L.T("PlsqlTip_SectionBegin", "BEGIN 블록\n\n실제 코드가 실행되는 시작점이에요.");
                    if (Name == "EXCEPTION") return L.T("PlsqlTip_SectionException", "EXCEPTION 블록\n\n오류가 났을 때 처리하는 곳이에요.");
                    // A section with any other name falls through to the generic name-and-line
                    // text.
                    goto default;
                case "IF":
                    return L.F("PlsqlTip_If", "IF 조건문\n\n조건: {0}\n\n조건이 참이면 이 블록이 실행돼요.", Name);
                case "ELSIF":
                    return L.F("PlsqlTip_Elsif", "ELSIF 분기\n\n추가 조건: {0}\n\nIF 가 거짓일 때 다음 조건을 검사해요.", Name);
                case "ELSE":
                    return L.T("PlsqlTip_Else", "ELSE 분기\n\n위 모든 조건이 거짓일 때 실행돼요.");
                case "WHILE_LOOP":
                    return L.F("PlsqlTip_While", "WHILE 루프\n\n반복 조건: {0}\n\n조건이 참인 동안 계속 반복해요.", Name);
                case "FOR_LOOP":
                    // FOR loops pass both Name and Detail as two separate fields, the loop
                    // variable and its range.
                    return L.F("PlsqlTip_For", "FOR 루프\n\n변수: {0}   범위: {1}\n\n숫자나 커서 결과를 순서대로 반복해요.", Name, Detail);
                case "SIMPLE_LOOP":
                    return L.T("PlsqlTip_Loop", "LOOP 반복문\n\nEXIT WHEN 조건; 으로 탈출하는 루프예요.");
                case "CASE":
                    return L.T("PlsqlTip_Case", "CASE 분기문\n\n여러 값 중 하나를 선택해서 실행해요.");
                case "SQL_SELECT":
                    // The SQL tooltips pass Line as {0} and Name as {1}, so the argument order
                    // here must stay in step with the placeholders in each template.
                    return L.F("PlsqlTip_Select", "SELECT 조회  (줄 {0})\n\n{1}\n\n데이터를 읽어오는 SQL이에요.", Line, Name);
                case "SQL_INSERT":
                    return L.F("PlsqlTip_Insert", "INSERT 삽입  (줄 {0})\n\n{1}\n\n새 데이터를 테이블에 넣는 SQL이에요.", Line, Name);
                case "SQL_UPDATE":
                    return L.F("PlsqlTip_Update", "UPDATE 수정  (줄 {0})\n\n{1}\n\n기존 데이터를 바꾸는 SQL이에요.", Line, Name);
                case "SQL_DELETE":
                    return L.F("PlsqlTip_Delete", "DELETE 삭제  (줄 {0})\n\n{1}\n\nWHERE 없으면 전부 삭제돼요! 조심해요.", Line, Name);
                case "SQL_MERGE":
                    return L.F("PlsqlTip_Merge", "MERGE  (줄 {0})\n\n{1}\n\n조건에 따라 INSERT 또는 UPDATE 를 한 번에 해요.", Line, Name);
                case "SQL_EXEC_IMM":
                    // Only the line is passed, so the dynamic SQL text in Name is not shown.
                    return L.F("PlsqlTip_ExecImm", "EXECUTE IMMEDIATE  (줄 {0})\n\n문자열로 만든 SQL 을 실행해요 (동적 SQL).", Line);
                case "SQL_COMMIT":
                    return L.T("PlsqlTip_Commit", "COMMIT\n\n지금까지의 변경사항을 확정해요.");
                case "SQL_ROLLBACK":
                    return L.T("PlsqlTip_Rollback", "ROLLBACK\n\n변경사항을 취소해요.");
                case "SQL_RAISE":
                    return L.F("PlsqlTip_Raise", "RAISE 예외  (줄 {0})\n\n{1}\n\n일부러 오류를 발생시켜요.", Line, Name);
                case "SQL_RETURN":
                    return L.F("PlsqlTip_Return", "RETURN  (줄 {0})\n\n{1}\n\n함수에서 값을 돌려주고 실행을 끝내요.", Line, Name);
                case "SQL_OPEN":
                    // OPEN, FETCH and CLOSE place {1} (Name) before {0} (Line) in the template,
                    // even though the arguments keep the same order as the other SQL cases.
                    return L.F("PlsqlTip_Open", "OPEN 커서: {1}  (줄 {0})\n\n커서를 열어서 SELECT 결과를 준비해요.", Line, Name);
                case "SQL_FETCH":
                    return L.F("PlsqlTip_Fetch", "FETCH 커서: {1}  (줄 {0})\n\n커서에서 한 줄씩 데이터를 가져와요.", Line, Name);
                case "SQL_CLOSE":
                    return L.F("PlsqlTip_Close", "CLOSE 커서: {1}  (줄 {0})\n\n커서를 닫아요. 열었으면 반드시 닫아야 해요.", Line, Name);
                default:
                    // Here Name is {0} and Line is {1}, the reverse of the SQL cases above.
                    return L.F("PlsqlTip_Default", "{0}  (줄 {1})", Name, Line);
            }
        }
    }
}

/*
 * Holds the help content as data: a fixed list of 56 topics, built once and exposed read-only
 * through Topics, plus AreaOf, which sorts a section key into one of three help areas. Each entry
 * is built positionally from a topic id, a section resource key with its Korean fallback name,
 * title and body resource keys each followed by Korean fallback text, an array of image file
 * names, and either null or an array of code blocks. The captions of those code blocks are again
 * key-and-fallback pairs. Section and caption strings live in private const pairs, so every entry
 * of a section or caption kind repeats the same key and fallback, and so the section keys can
 * serve as case labels in AreaOf. Entries are grouped by section in order S1 to S11; AreaOf sends
 * the nine under S10 and the nine under S11 to the tuning and PL/SQL areas, and the other 38 fall
 * to the general area.
 */
using System;
using System.Collections.Generic;

namespace MelraFen.UI.Help;

/// <summary>
/// 도움말의 모든 꼭지를 그 자리에서 만든다. 각 꼭지는 리소스 키와 함께, 리소스가 없을 때 쓰는
/// 한국어 기본 글·그림 이름·예시 코드를 가진다.
/// </summary>
public static class HelpCatalog
{
    /// <summary>섹션 키로 도움말 영역을 고른다. 강좌 섹션은 각자의 영역으로, 나머지는 일반 도움말로 간다.</summary>
    public static HelpArea AreaOf(string sectionKey) => sectionKey switch
    {
        S10Key => HelpArea.Tuning,
        S11Key => HelpArea.Plsql,
        _ => HelpArea.General
    };

    // 섹션 리소스 키와, 리소스가 없을 때 쓰는 기본 이름.
    private const string S1Key = "Help_Section_S1";
    /// <summary>
    /// Fallback name for section S1, passed right after S1Key by the first three entries: Main,
    /// Connect and Workspace. AreaOf reads only the key string, so rewording this text never moves
    /// a topic into another area. Each of the 56 entries passes an image array, either a literal
    /// array or Array.Empty&lt;string&gt;(), so the image argument is never null. Main carries two
    /// images, Connect three and Workspace none.
    /// </summary>
    private const string S1 = "시작하기";
    /// <summary>
    /// Resource key for section S2, shared by ObjectTree, ObjectDesc and TableSizing. Section keys
    /// follow the pattern "Help_Section_S" plus the section number. Topic keys follow "Help_Topic_"
    /// plus the entry id plus "_Title" or "_Body", and each entry in the list keeps that pattern,
    /// so a new entry's keys come from its own id. AreaOf has no case for this key, so these three
    /// topics land in HelpArea.General.
    /// </summary>
    private const string S2Key = "Help_Section_S2";
    /// <summary>
    /// Fallback name for S2. Of its three topics only ObjectTree carries pictures,
    /// help_05_objecttree.png and help_21_object_tree.png; ObjectDesc and TableSizing pass the
    /// empty array. ObjectDesc's body names the Ctrl+P shortcut, and TableSizing's body lists
    /// quarter, half-year, one-, three- and five-year projections. These are literal strings in
    /// this file, so they stay as written whatever the real shortcut or calculation does.
    /// </summary>
    private const string S2 = "구조 살펴보기";
    /// <summary>
    /// Resource key for section S3, used by six entries: NewTab, Autocomplete, SqlFormat, Execute,
    /// RelAlgebra and Favorites, which ties it with S6 and S9 as the largest general section.
    /// Execute's body says the relational-algebra view and the performance comparison each have
    /// their own topic. Those are RelAlgebra in this section and SqlTuning under S7, and the
    /// connection lies only in the wording, with no link field in the data.
    /// </summary>
    private const string S3Key = "Help_Section_S3";
    /// <summary>
    /// Fallback name for S3. Only NewTab, Autocomplete and Favorites carry an image here, one each;
    /// SqlFormat, Execute and RelAlgebra pass the empty array. Several bodies in this section quote
    /// shortcuts and menu paths inside backticks, such as F5, Ctrl+Shift+F and Ctrl+D. The
    /// backticks are part of the literal string, so whatever shows the body receives them exactly
    /// as written.
    /// </summary>
    private const string S3 = "SQL 작성과 실행";
    /// <summary>
    /// Resource key for section S4, shared by QueryWizard, CodeGen and InClause, each with exactly
    /// one image: help_08_querywizard.png, help_09_codegen.png and help_12_inclause.png. Image
    /// entries are bare file names with no folder. The same name can be listed by more than one
    /// topic, as help_19_toolwindow_sample.png and help_20_feature_map.png are elsewhere in this
    /// list.
    /// </summary>
    private const string S4Key = "Help_Section_S4";
    /// <summary>
    /// Fallback name for S4. InClause's body quotes a limit of 1000 values together with the
    /// ORA-01795 code, and CodeGen's body quotes the column fields produced for OPEN_GRID. Both are
    /// fixed wording in this file, so the help text keeps them unchanged unless this string is
    /// edited along with the feature.
    /// </summary>
    private const string S4 = "클릭으로 SQL 만들기";
    /// <summary>
    /// Resource key for section S5, shared by ResultGrid, Export and ResultTools; ResultGrid and
    /// Export carry one image each and ResultTools passes the empty array. ResultGrid's body
    /// mentions the IN-clause menu item that InClause, filed under S4Key, explains in full. Topics
    /// are filed by section key alone, so one feature may be touched on in more than one section.
    /// </summary>
    private const string S5Key = "Help_Section_S5";
    /// <summary>
    /// Fallback name for S5. Every entry from S1 to S9 passes null as its last argument, so no
    /// general-area topic has code blocks. Only the course sections S10 and S11 build HelpCodeBlock
    /// arrays, and only they use the caption constants declared below.
    /// </summary>
    private const string S5 = "결과 다루기";
    /// <summary>
    /// Resource key for section S6, used by six entries: DdlManage, JoinDiagram, DiagramViewer,
    /// CreateObjects, PlsqlEdit and PlsqlTools. Two ids start with "Plsql" and much of the content
    /// is about PL/SQL, but AreaOf decides the area from the section key alone, so all six stay in
    /// HelpArea.General. Moving one into HelpArea.Plsql means giving it S11Key and S11; renaming
    /// its id changes nothing there.
    /// </summary>
    private const string S6Key = "Help_Section_S6";
    /// <summary>
    /// Fallback name for S6. JoinDiagram's body ends by sending the reader on to the next topic,
    /// 「다이어그램 뷰어」, and DiagramViewer sits directly after it in this list. That wording holds only
    /// while the two entries stay adjacent and DiagramViewer's title still starts with that phrase.
    /// Only JoinDiagram carries an image in this section, help_10_diagram.png.
    /// </summary>
    private const string S6 = "오브젝트·PL/SQL 관리";
    /// <summary>
    /// Resource key for section S7, shared by five entries: IndexAdvice, PlsqlTuning, SqlTuning,
    /// Monitor and PerfTools. As with S6, the tuning-related entries here remain in
    /// HelpArea.General, because AreaOf matches only S10Key and S11Key; the tuning area holds only
    /// the S10 lectures. IndexAdvice and Monitor carry one image each, and the other three pass the
    /// empty array.
    /// </summary>
    private const string S7Key = "Help_Section_S7";
    /// <summary>
    /// Fallback name for S7. PerfTools, like Tutorial under S9, holds a paragraph break ("\n\n")
    /// inside its body fallback, here before its license warning. It also names the lecture 「9강.
    /// AWR·튜닝 어드바이저 (라이선스 주의)」, which is exactly TuneAwrNote's title fallback under S10. Nothing
    /// ties the two strings together, so editing one leaves the other citing the old wording.
    /// </summary>
    private const string S7 = "성능·모니터링";
    /// <summary>
    /// Resource key for section S8, shared by ToolWindowPattern, DataQuality and ToolIndex.
    /// ToolWindowPattern lists three images, two of which also appear under other topics:
    /// help_19_toolwindow_sample.png under IndexAdvice and help_20_feature_map.png under Main. A
    /// file name repeated across topics is therefore normal in this data.
    /// </summary>
    private const string S8Key = "Help_Section_S8";
    /// <summary>
    /// Fallback name for S8. DataQuality and ToolIndex pass the empty image array. ToolIndex's body
    /// refers the reader to the feature-map picture in the getting-started section; that picture is
    /// listed under Main in S1 and under ToolWindowPattern, not under ToolIndex itself. ToolIndex
    /// also repeats PerfTools' license caution for AWRViewer, TuneAdvisor and PlanDiff in its own
    /// words.
    /// </summary>
    private const string S8 = "전문 도구·데이터 품질";
    /// <summary>
    /// Resource key for section S9, the last general section, shared by Capability, CapRecheck,
    /// Shortcuts, Theme, Tutorial and HelpUsage. Capability carries two images,
    /// help_13_capability_blocked.png and help_13c_capability_data.png.
    /// help_13b_capability_monitor.png, from the same naming series, is listed under Monitor in S7
    /// instead.
    /// </summary>
    private const string S9Key = "Help_Section_S9";
    /// <summary>
    /// Fallback name for S9. Tutorial's body uses "\n\n" and "\n" inside the string to lay out its
    /// two numbered steps. Theme's body points to Shortcuts by quoting Shortcuts' title fallback,
    /// 「손에 익은 키로 단축키 바꾸기」. HelpUsage describes three tabs for general help, the SQL tuning course
    /// and the PL/SQL course, matching the three values AreaOf can return.
    /// </summary>
    private const string S9 = "알아두면 좋은 것";
    /// <summary>
    /// Resource key for section S10 and one of only two keys AreaOf matches; this one yields
    /// HelpArea.Tuning. It has to stay a const because switch case labels need compile-time
    /// constants, and making it static readonly would stop AreaOf from compiling. AreaOf compares
    /// the whole string by exact, case-sensitive equality, so any other text, null included, takes
    /// the discard arm and yields HelpArea.General. Nine entries use this key, TuneIntro through
    /// TuneAwrNote.
    /// </summary>
    private const string S10Key = "Help_Section_S10";
    /// <summary>
    /// Fallback name for S10. The lecture numbers 1강 to 9강 are written into each title fallback
    /// rather than derived from list position, so inserting or reordering a lecture means
    /// renumbering those titles by hand, along with any body that cites them, such as PerfTools
    /// under S7. All nine entries pass the empty image array. Seven carry code blocks; TuneIntro
    /// and TuneAwrNote pass null, and TuneAwrNote's body states it gives no runnable query.
    /// </summary>
    private const string S10 = "오라클 SQL 튜닝 강좌";
    /// <summary>
    /// Resource key for section S11, which AreaOf maps to HelpArea.Plsql. Nine entries use it,
    /// PlsqlIntro through PlsqlDynamic, and each of them carries a code block array. PlsqlBulk has
    /// a before-and-after pair and the other eight have one example block each. The entries
    /// PlsqlEdit, PlsqlTools and PlsqlTuning use S6Key or S7Key instead, so they are not in this
    /// area.
    /// </summary>
    private const string S11Key = "Help_Section_S11";
    /// <summary>
    /// Fallback name for S11. Bodies here cite later lectures by number: PlsqlSql points to 9강 for
    /// dynamic SQL and PlsqlCursor to 8강 for bulk processing, matching the title prefixes of
    /// PlsqlDynamic and PlsqlBulk. The PL/SQL examples query ot_orders, which only TuneSchema's
    /// script under S10 creates. The two course areas therefore share one practice schema, as
    /// TuneSchema's body states.
    /// </summary>
    private const string S11 = "오라클 PL/SQL 강좌";
    // 예시 코드 캡션의 리소스 키와 기본 이름.
    private const string CapBefore = "Help_Code_Before";
    /// <summary>
    /// Fallback caption paired with CapBefore, used nine times: three times in TuneIndexKill, once
    /// in TuneJoin, four times in TuneRewrite and once in PlsqlBulk. In each of those arrays a
    /// CapBefore block is directly followed by a CapAfter block for the same case, so the arrays
    /// hold strict before/after pairs. In TuneIndexKill's first pair, for example, the before query
    /// wraps order_dt in TO_CHAR and compares it with '202403'. The after query asks for order_dt
    /// from 2024-03-01 up to, but not including, 2024-04-01.
    /// </summary>
    private const string CapBeforeF = "튜닝 전";
    /// <summary>
    /// Resource key for the after caption, with the same nine uses as CapBefore. One after block
    /// can hold more than one query under a single caption. TuneJoin's after string contains two
    /// alternatives: (가) is a Nested Loops plan driven from the small ot_bad_cust, and (나) is a
    /// Hash Join. The date window in both runs from 2024-01-01 to before 2024-07-01, which is 182
    /// days in the leap year 2024.
    /// </summary>
    private const string CapAfter = "Help_Code_After";
    /// <summary>
    /// Fallback caption for CapAfter. Worked number for TuneIndexKill's date case against
    /// TuneSchema's data: order_dt is 2023-01-01 plus MOD(ROWNUM, 1095), so 300,000 rows spread
    /// over 1,095 dates, about 274 rows each. March 2024 falls inside that span with 31 dates,
    /// giving roughly 31 × 274 ≈ 8,490 rows. That is the 8천-out-of-30만 scale TuneIntro's body
    /// speaks of.
    /// </summary>
    private const string CapAfterF = "튜닝 후";
    /// <summary>
    /// Resource key for the plan caption, used only once, as TunePlan's second block after its
    /// example block. Unlike every other block, that string is not SQL but a printed plan table
    /// followed by a Predicate Information line. Running it as a statement would fail.
    /// </summary>
    private const string CapPlan = "Help_Code_Plan";
    /// <summary>
    /// Fallback caption for CapPlan. The plan shown has five operation rows, Id 0 to 4. The
    /// asterisk on Id 4 marks the step that has a predicate, and the access predicate listed below
    /// it matches DEPT to EMP on DEPTNO through PK_DEPT. Its Rows and Cost figures are fixed text
    /// in the string, not read from any database.
    /// </summary>
    private const string CapPlanF = "실행계획 예시";
    /// <summary>
    /// Resource key for the schema-script caption, used only by TuneSchema's first block. The
    /// script fills ot_orders from a cross join of two CONNECT BY sources of 1,000 and 300 rows, so
    /// 1,000 × 300 = 300,000 rows, matching the 30만 in the body; ot_bad_cust gets 500 rows. cust_no
    /// is 100000 + MOD(ROWNUM, 50000), which gives 50,000 distinct values from 100000 to 149999.
    /// Each value covers exactly six orders.
    /// </summary>
    private const string CapSchema = "Help_Code_Schema";
    /// <summary>
    /// Fallback caption for CapSchema. More numbers from the same script: status is NULL when
    /// MOD(ROWNUM, 10) = 0, so 30,000 rows are NULL and 270,000 are 'A', the skew that
    /// TuneIndexKill's NVL case and TuneStats' histogram remark rely on. ot_bad_cust's cust_no is
    /// 100000 + ROWNUM × 97, running from 100097 to 148500. Every one of those values lies inside
    /// the orders range, so each listed customer has matching orders for the join and NOT EXISTS
    /// examples.
    /// </summary>
    private const string CapSchemaF = "실습 스키마 만들기";
    /// <summary>
    /// Resource key for the cleanup caption, used only by TuneSchema's second block. The body tells
    /// the reader to run this DROP script first when the tables already exist, even though the
    /// array lists it after the schema script. Its own first line says ORA-00942 is expected when a
    /// table is missing. PURGE drops the tables without keeping them in the recycle bin.
    /// </summary>
    private const string CapCleanup = "Help_Code_Cleanup";
    /// <summary>
    /// Fallback caption for CapCleanup. The script drops only the two tables. Their indexes and the
    /// trigger trg_ord_bi from PlsqlModules go with ot_orders, because dropping a table drops its
    /// indexes and triggers. The procedure p_touch_order, the function f_order_amt and the package
    /// pkg_order from the same lecture are separate objects and remain.
    /// </summary>
    private const string CapCleanupF = "정리 (DROP)";
    /// <summary>
    /// Resource key for the generic example caption, the most used of the six with eleven blocks.
    /// Three are in the tuning course (TunePlan, TuneIndexBasic and TuneStats), and the other eight
    /// are in every PL/SQL lecture except PlsqlBulk. Each of those lectures shows a single
    /// illustrative script rather than a before-and-after comparison, and that is the case this
    /// caption is used for.
    /// </summary>
    private const string CapExample = "Help_Code_Example";
    /// <summary>
    /// Fallback caption for CapExample. Every HelpCodeBlock in the list is built as caption key,
    /// caption fallback, then code, always with a matching pair from these six constant pairs.
    /// Caption text therefore lives in one place, and the Topics list that follows is the only code
    /// here that uses it.
    /// </summary>
    private const string CapExampleF = "예시";

    /// <summary>도움말 꼭지 전체 목록 (섹션 순서대로).</summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } = new List<HelpTopic>
    {
        new("Main", S1Key, S1, "Help_Topic_Main_Title", "MelraFen 첫 화면", "Help_Topic_Main_Body",
            "이 도구는 Oracle 등 여러 데이터베이스에 접속해서 SQL을 작성하고, 테이블 구조를 살펴보고, 데이터를 관리할 수 있는 프로그램이에요. 위쪽 메뉴와 툴바에서 대부분의 기능을 시작할 수 있고, 왼쪽에는 접속한 데이터베이스의 구조가 트리 모양으로 나타나요. 왼쪽 패널에는 「사용자 작업」 탭도 있어서, 자주 쓰는 SQL을 폴더로 정리해 두고 꺼내 쓸 수 있어요. 아래쪽에는 SQL을 실행한 결과가 표로 보여요. 먼저 툴바의 `연결` 버튼을 눌러 데이터베이스에 접속하는 것부터 시작해 보세요. 어떤 기능이 어디서 시작되는지는 아래 기능 지도 그림으로 한눈에 볼 수 있어요.",
            new[] { "help_01_main.png", "help_20_feature_map.png" }, null),

        new("Connect", S1Key, S1, "Help_Topic_Connect_Title", "데이터베이스에 접속하기", "Help_Topic_Connect_Body",
            "툴바의 `연결` 버튼을 누르면 접속 대화상자가 열려요. ① 맨 위에서 데이터베이스 종류를 먼저 고르세요 — Oracle, MySQL, SQL Server, Db2, Informix 중에서 고를 수 있어요. 종류를 바꾸면 입력해야 할 항목과 기본 포트가 그 데이터베이스에 맞게 자동으로 바뀌어요(예: Oracle은 `Service Name` 칸과 포트 `1521`, MySQL은 `데이터베이스` 칸과 포트 `3306`). 그래서 데이터베이스마다 다른 접속 규칙을 외우지 않아도 화면이 알아서 안내해 줘요. ② 저장된 프로필이 있으면 목록에서 골라 쓰고, 없으면 서버 주소·포트·계정 정보를 직접 입력하세요. ③ `연결` 버튼을 누르면 접속돼요. 한 번 접속한 정보는 저장해 두었다가 다음에 목록에서 바로 고를 수 있어요.",
            new[] { "help_02_connectdialog.png", "help_03_vendorlist.png", "help_04_vendor_mysql.png" }, null),

        new("Workspace", S1Key, S1, "Help_Topic_Workspace_Title", "내 작업을 폴더로 정리하기", "Help_Topic_Workspace_Body",
            "왼쪽 패널의 「사용자 작업」 탭은 자주 쓰는 SQL을 내 마음대로 정리해 두는 자리예요. ① 위쪽 아이콘 줄에서 새 폴더를 만들어 업무별로 칸을 나누고, ② 새 작업을 만들어 이름을 붙이세요. ③ 편집기에 쓰던 SQL은 저장 아이콘 한 번으로 고른 작업에 담겨요. 작업을 두 번 누르면 편집기 새 탭으로 열려요. 이름 바꾸기·지우기는 오른쪽 클릭 메뉴에 있어요. 폴더는 실제 디스크 폴더가 아니라 목록 안의 칸이라 이름에 아무 글자나 써도 되고, 옮기거나 이름을 바꿔도 SQL 파일은 그대로예요. 저장 위치는 내 계정의 앱 데이터 폴더라 데이터베이스에 접속하지 않아도 남아 있어요.",
            Array.Empty<string>(), null),

        new("ObjectTree", S2Key, S2, "Help_Topic_ObjectTree_Title", "왼쪽 트리에서 데이터베이스 구조 살펴보기", "Help_Topic_ObjectTree_Body",
            "접속에 성공하면 왼쪽에 스키마(계정) → 분류(테이블, 뷰, 프로시저 등) → 오브젝트 순서로 트리가 나타나요. ① 스키마를 클릭해서 펼치면 그 안의 분류가 보이고, ② 분류(예: 테이블)를 펼치면 실제 테이블 목록이 보여요. ③ 테이블을 더 펼치면 컬럼·인덱스·트리거까지 볼 수 있어요. 접속 계정 말고 다른 스키마도 위쪽 스키마 콤보에서 골라 그 위치로 이동해 볼 수 있어요. 필요한 부분만 펼쳐지므로 데이터베이스가 커도 느려지지 않아요.",
            new[] { "help_05_objecttree.png", "help_21_object_tree.png" }, null),

        new("ObjectDesc", S2Key, S2, "Help_Topic_ObjectDesc_Title", "오브젝트 설명 보기와 빠른 검색", "Help_Topic_ObjectDesc_Body",
            "테이블이나 오브젝트의 컬럼 구조를 한눈에 보고 싶을 때는, 트리에서 오브젝트를 우클릭하거나 메뉴 `개체 > 오브젝트 설명`을 누르세요. 컬럼 이름·자료형·NULL 허용 여부 같은 구조 요약이 표로 나와요(SQL의 DESC와 같은 정보예요). 오브젝트가 많아 이름이 잘 기억나지 않을 때는 `Ctrl+P`(또는 메뉴 `즐겨찾기 > 오브젝트 빠른 검색`)를 눌러 이름 일부만 입력하면, 맞는 오브젝트 후보가 바로 좁혀져 나와요. 목록에서 골라 Enter를 누르면 트리에서 그 오브젝트로 이동해요.",
            Array.Empty<string>(), null),

        new("TableSizing", S2Key, S2, "Help_Topic_TableSizing_Title", "테이블 용량 산정", "Help_Topic_TableSizing_Body",
            "테이블이 앞으로 얼마나 커질지 미리 가늠해 보고 싶을 때 써요. 트리에서 테이블을 우클릭하고 `테이블 용량 산정`을 누르면, 지금 행 수와 한 행의 평균 크기를 바탕으로 분기·반기·1년·3년·5년 뒤의 예상 용량을 계산해 표로 보여줘요. 용량 계획을 세우거나 저장 공간을 미리 확보할 때 참고하기 좋아요.",
            Array.Empty<string>(), null),

        new("NewTab", S3Key, S3, "Help_Topic_NewTab_Title", "새 탭에서 SQL 쓰기", "Help_Topic_NewTab_Body",
            "툴바 왼쪽의 `SQL +` 버튼을 누르면 SQL을 쓸 수 있는 새 탭이 열려요. 프로시저나 함수 같은 PL/SQL 코드를 작성하려면 `PL/SQL +` 버튼을 눌러 전용 탭을 여세요. 쿼리 위저드와 코드 생성기도 같은 탭 줄에 나란히 놓여서, 헤더만 눌러 편집기와 도구 사이를 자유롭게 오갈 수 있어요. 탭은 헤더의 닫기 표시로 닫고, 같은 도구를 다시 열면 새 탭이 쌓이지 않고 이미 열린 탭이 앞으로 나와요. 도구 탭은 데이터베이스에 다시 접속해도 그대로 남아요. 작성하던 SQL은 메뉴 `파일`에서 `.sql` 파일로 저장해 두었다가 `파일 > SQL 불러오기`로 다시 불러올 수 있고, 트리나 결과 그리드에서 값을 더블클릭해 편집기에 바로 넣을 수도 있어요.",
            new[] { "help_06_editor_tabs.png" }, null),

        new("Autocomplete", S3Key, S3, "Help_Topic_Autocomplete_Title", "자동완성으로 입력하기", "Help_Topic_Autocomplete_Body",
            "SQL 탭에서 테이블 별칭 뒤에 마침표(`.`)를 입력하면 그 테이블의 컬럼 이름들이 자동으로 목록에 떠요. 목록에서 원하는 컬럼을 클릭하거나 방향키로 골라 Enter를 누르면 바로 입력돼요. 전체 컬럼을 미리 다 읽어오지 않고 필요한 순간에만 조회하기 때문에, 트리에서 아직 펼치지 않은 스키마의 테이블도 자동완성이 돼요. 키워드와 자주 쓰는 코드 조각도 접속한 데이터베이스 종류에 맞게 제안해 줘요.",
            new[] { "help_07_autocomplete.png" }, null),

        new("SqlFormat", S3Key, S3, "Help_Topic_SqlFormat_Title", "SQL 보기 좋게 정리하기", "Help_Topic_SqlFormat_Body",
            "남이 쓴 SQL이 한 줄로 길게 붙어 있거나 들여쓰기가 제각각이면 읽기 어려워요. 편집기에서 `Ctrl+Shift+F`를 누르거나 툴바의 포맷 버튼, 메뉴 `편집 > SQL 포맷팅`을 고르면 지금 탭의 SQL을 한 번에 정리해 줘요. SELECT·FROM·WHERE 같은 절마다 줄을 바꾸고, 항목은 한 단 들여쓰고, 키워드는 대문자로 맞춰요. 문자열·주석·힌트·바인드 변수 안은 원문 그대로 두니 뜻이 바뀌지 않아요. 포맷터가 다루지 못하는 구문이 섞여 있으면 함부로 고치지 않고 원본을 그대로 둔 뒤 그 사실을 상태 표시줄에 알려 줘요 — 조용히 망가뜨리지 않아요.",
            Array.Empty<string>(), null),

        new("Execute", S3Key, S3, "Help_Topic_Execute_Title", "실행·선택 실행·실행계획 보기", "Help_Topic_Execute_Body",
            "SQL을 다 썼으면 `F5`(또는 메뉴 `실행`)를 눌러 실행해요. 편집기에서 일부만 드래그해 고른 뒤 실행하면 그 부분만 실행돼요. 조회가 오래 걸리면 실행을 취소할 수 있어요. 실제로 실행하지 않고 데이터베이스가 이 SQL을 어떻게 처리할지만 미리 보려면 메뉴 `실행 → 실행계획`을, 문법과 분석만 확인하려면 `실행 > 정적 분석 (LLM 없음)`을 쓰세요. 실행계획 탭 위쪽에는 이 SELECT의 뼈대를 수학 기호로 줄여 보여주는 관계 대수 표현이 함께 나오고, 아래 「최적화 힌트」 탭에는 느려질 만한 자리를 짚어 주는 추천이 쌓여요. 원본과 고친 SQL의 성능을 실제로 재보는 비교 실행, 코드를 보기 좋게 펴는 포맷도 있어요 — 각각 따로 꼭지를 두었어요.",
            Array.Empty<string>(), null),

        new("RelAlgebra", S3Key, S3, "Help_Topic_RelAlgebra_Title", "실행계획을 관계대수 최소식으로 보기", "Help_Topic_RelAlgebra_Body",
            "실행계획 탭 위쪽의 「관계 대수 표현」을 펼치면 지금 SELECT의 뼈대를 수학 기호로 줄여 보여줘요. ① 원식은 SQL을 그대로 옮긴 모습, ② 최소식은 군더더기를 걷어낸 모습, ③ 최소식 SQL은 그 최소식을 다시 SQL로 되돌린 글이에요 — 읽기 전용이라 저절로 실행되지 않아요. 오른쪽 강도 상자로 얼마나 세게 줄일지 세 단계 중에 고를 수 있고, 무엇을 줄였는지와 왜 그게 나은지는 아래에 근거와 함께 한 줄씩 나와요. 이미 더 줄일 게 없거나 다루지 못하는 구문이면 그 사실도 글로 알려 줘요. 결과는 복사하거나 편집기로 바로 넣을 수 있어요.",
            Array.Empty<string>(), null),

        new("Favorites", S3Key, S3, "Help_Topic_Favorites_Title", "즐겨찾기·히스토리·스니펫", "Help_Topic_Favorites_Body",
            "자주 쓰는 SQL은 매번 새로 치지 않아도 돼요. 에디터에 SQL을 쓴 다음 `Ctrl+D` 또는 메뉴 `즐겨찾기 > 즐겨찾기에 추가`를 누르면 저장돼요. `즐겨찾기 관리`에서 저장한 목록을 보고 다시 불러올 수 있어요. 예전에 실행했던 SQL을 다시 찾을 때는 메뉴 `도구 > SQL 히스토리`에서 실행 이력을 뒤져볼 수 있고, 자주 쓰는 코드 조각은 메뉴 `데이터 > SnippetVault — SQL 스니펫 보관함`에 이름을 붙여 저장해 두었다가 꺼내 쓸 수 있어요.",
            new[] { "help_15_favorites.png" }, null),

        new("QueryWizard", S4Key, S4, "Help_Topic_QueryWizard_Title", "쿼리 위저드 — 클릭만으로 SQL 조립", "Help_Topic_QueryWizard_Body",
            "SQL 문법을 잘 몰라도 화면에서 테이블과 컬럼을 클릭하는 것만으로 조회 SQL을 만들 수 있어요. 메뉴 `도구 > 쿼리 위저드`를 누르면 탭이 열려요. 왼쪽 스키마 트리에서 원하는 테이블을 올리고 컬럼을 고르면 자동으로 조인(JOIN)까지 연결돼요. 다른 스키마의 테이블도 함께 골라 조합할 수 있어요. 완성한 SQL은 `에디터로 전송` 버튼으로 바로 SQL 탭에 옮겨 실행할 수 있어요.",
            new[] { "help_08_querywizard.png" }, null),

        new("CodeGen", S4Key, S4, "Help_Topic_CodeGen_Title", "코드 생성기", "Help_Topic_CodeGen_Body",
            "테이블 하나를 고르면 그 테이블에 대한 SELECT, INSERT, UPDATE, DELETE 같은 기본 SQL 문을 자동으로 만들어줘요. 메뉴 `도구 → 코드 생성`을 누르거나, 오브젝트 트리에서 테이블을 우클릭해서 열 수도 있어요. VO 클래스나 MyBatis 매퍼, MiPlatform·Nexacro·AUI Grid 같은 화면 정의도 만들 수 있어요. OPEN_GRID 는 v1.4.0 규격의 columns 배열로 나와요 — 컬럼마다 field·header·width·type·editor 가 붙고, 숫자는 우측 정렬에 천 단위 구분 형식으로, 날짜는 가운데 정렬로 자동 매핑돼요. 컬럼을 하나씩 손으로 치지 않아도 되니 실수도 줄고 빨라져요.",
            new[] { "help_09_codegen.png" }, null),

        new("InClause", S4Key, S4, "Help_Topic_InClause_Title", "결과로 IN절 만들기", "Help_Topic_InClause_Body",
            "결과 그리드에서 여러 행의 같은 컬럼 값을 고른 다음 우클릭 → `IN절 만들기`를 누르면 `IN ('값1', '값2', ...)` 형태의 SQL 조각이 자동으로 만들어져요. 숫자는 따옴표 없이, 날짜는 `TO_DATE(...)` 형식으로, 나머지는 따옴표로 알아서 감싸주고, 홑따옴표가 든 값(예: `O'Brien`)도 안전하게 처리해요. 같은 값은 한 번만 넣고, 빈 값(NULL)은 몇 개 뺐는지 상태 표시줄에 알려줘요. 값이 1000개를 넘으면 Oracle 제한(ORA-01795)에 걸릴 수 있다고 미리 경고해줘요.",
            new[] { "help_12_inclause.png" }, null),

        new("ResultGrid", S5Key, S5, "Help_Topic_ResultGrid_Title", "결과 그리드 — 복사와 셀 상세", "Help_Topic_ResultGrid_Body",
            "SQL을 작성하고 `F5`(또는 `실행` 메뉴)를 누르면 결과가 화면 아래쪽 표에 나와요. 셀을 더블클릭하면 그 값이 편집기에 그대로 들어가고, 셀을 우클릭하면 값 복사·상세 보기(CellLens)·IN절 만들기 같은 메뉴가 나와요. 행 전체를 골라 복사하거나 헤더까지 포함해서 복사할 수 있고, CSV·TSV·INSERT·Markdown·JSON 등 여러 형식으로 복사할 수 있어요.",
            new[] { "help_11_resultgrid.png" }, null),

        new("Export", S5Key, S5, "Help_Topic_Export_Title", "결과 내보내기", "Help_Topic_Export_Body",
            "SQL을 실행해서 결과가 나온 상태에서 메뉴 `도구 > 결과 내보내기`(CSV·Excel·Markdown)를 누르면 결과를 그대로 파일로 저장할 수 있어요. 엑셀로 다시 정리하거나, 보고서에 표를 붙여넣을 때 편리해요.",
            new[] { "help_16_export.png" }, null),

        new("ResultTools", S5Key, S5, "Help_Topic_ResultTools_Title", "결과 시각화·비교·저장소", "Help_Topic_ResultTools_Body",
            "조회 결과를 표로만 보지 않고 더 활용할 수 있어요. 메뉴 `데이터 > DataPainter`를 열면 결과를 막대·선 같은 그래프로 그려서 흐름을 한눈에 볼 수 있고, BLOB(이미지 등)이 든 컬럼은 MediaScope로 미리 볼 수 있어요. 방금 나온 결과를 나중에 다시 보려면 ResultVault(결과 저장소)에 보관해 두었다가 꺼낼 수 있고, 두 번의 조회 결과가 어떻게 다른지 확인하려면 ResultDiff로 나란히 비교할 수 있어요. 자료를 검증하거나 변경 전후를 대조할 때 유용해요.",
            Array.Empty<string>(), null),

        new("DdlManage", S6Key, S6, "Help_Topic_DdlManage_Title", "DDL 보기·일괄 추출·변경 이력", "Help_Topic_DdlManage_Body",
            "오브젝트가 실제로 어떻게 만들어졌는지 원본 정의(DDL)를 보고 싶으면, 트리에서 오브젝트를 우클릭하고 `DDL 보기`를 누르면 CREATE 문이 그대로 나와요. 스키마 전체의 DDL을 한꺼번에 뽑아 파일로 남기려면 DDLHarvest(일괄 추출)를, 오브젝트 정의가 언제 어떻게 바뀌었는지 되짚어 보려면 DDLSnapshot(변경 이력)을 쓰세요. 다른 스키마의 DDL을 보려면 계정에 `SELECT_CATALOG_ROLE` 권한이 필요할 수 있어요 — 권한이 없으면 그 사유를 안내해 줘요.",
            Array.Empty<string>(), null),

        new("JoinDiagram", S6Key, S6, "Help_Topic_JoinDiagram_Title", "관계·의존성 다이어그램", "Help_Topic_JoinDiagram_Body",
            "오브젝트 트리에서 프로시저·함수·패키지·트리거 같은 PL/SQL 오브젝트를 고른 다음 메뉴 `개체 → TABLE IN/OUT 다이어그램`을 누르면, 그 오브젝트가 어떤 테이블을 읽고(IN) 어떤 테이블에 쓰는지(OUT)를 그림으로 보여줘요. 테이블을 고르면 열리지 않고 안내만 떠요 — 프로시저·함수·패키지·트리거만 다뤄요. 같은 `개체` 메뉴에서 의존 관계 그래프를 고르면 스키마 안 PL/SQL 오브젝트들이 서로 무엇을 부르는지 한 장으로 볼 수 있어요. 그림은 다이어그램 뷰어 창에서 열리고, 뷰어는 튜닝 추천·다이어그램·미니 스펙 세 탭으로 나뉘어요. 그림 종류를 바꾸고 문서로 내보내는 방법은 다음 꼭지 「다이어그램 뷰어」에서 이어서 설명해요.",
            new[] { "help_10_diagram.png" }, null),

        new("DiagramViewer", S6Key, S6, "Help_Topic_DiagramViewer_Title", "다이어그램 뷰어 — 그림과 미니 스펙", "Help_Topic_DiagramViewer_Body",
            "다이어그램 뷰어 창은 튜닝 추천·다이어그램·미니 스펙 세 탭으로 되어 있어요. 다이어그램 탭에서는 왼쪽에 그림의 소스 글, 오른쪽에 그려진 그림이 함께 보여서 어디를 고치면 무엇이 바뀌는지 바로 알 수 있어요. 위쪽 보기 상자에서 그림 종류를 골라요 — 테이블 읽기·쓰기, 컬럼 입출력, 호출 그래프, 액티비티(제어 흐름), 스윔레인, 시퀀스, 자료 흐름 두 단계, 컴포넌트, ERD, 상태 전이예요. 그린 그림은 PlantUML 소스·SVG·PNG로 저장할 수 있어요. 왼쪽 노드 목록에서 이름을 두 번 누르면 그 오브젝트로 옮겨 가요. 미니 스펙 탭은 고른 그림들을 묶어 한 편의 문서로 만들어 HTML·PDF로 내보내거나 바로 인쇄해요.",
            Array.Empty<string>(), null),

        new("CreateObjects", S6Key, S6, "Help_Topic_CreateObjects_Title", "테이블·오브젝트 만들기", "Help_Topic_CreateObjects_Body",
            "SQL을 직접 쓰지 않고도 화면에서 오브젝트를 만들 수 있어요. 메뉴 `오브젝트 > 테이블 만들기`로 컬럼을 하나씩 채워 테이블을 만들거나, 테이블 디자이너에서 기존 테이블의 컬럼·인덱스를 편집할 수 있어요. 시퀀스·뷰·구체화뷰(MView)는 ObjectForge에서, 파티션은 PartitionWizard에서 항목을 채우는 방식으로 만들어요. 완성되면 실제로 실행하기 전에 만들어질 DDL을 미리 확인할 수 있어요.",
            Array.Empty<string>(), null),

        new("PlsqlEdit", S6Key, S6, "Help_Topic_PlsqlEdit_Title", "PL/SQL 편집·컴파일·재컴파일", "Help_Topic_PlsqlEdit_Body",
            "프로시저·함수·패키지 같은 PL/SQL 코드는 툴바의 `PL/SQL +` 버튼으로 전용 탭을 열어 작성해요. 다 쓰면 컴파일해서 데이터베이스에 반영하고, 컴파일 오류가 있으면 어디가 잘못됐는지 목록으로 보여줘요. 남의 스키마 오브젝트의 컴파일 오류도 놓치지 않고 확인해요(내 계정 것만 보는 USER_ERRORS가 아니라 ALL_ERRORS로 소유자까지 함께 조회해서, '오류 없음'으로 잘못 안심시키지 않아요). 무효(INVALID) 상태가 된 오브젝트들은 RecompileChain으로 이어서 다시 컴파일하고, 오류 지점으로 바로 이동(ErrorJumper)할 수 있어요.",
            Array.Empty<string>(), null),

        new("PlsqlTools", S6Key, S6, "Help_Topic_PlsqlTools_Title", "PL/SQL 분석·디버깅 도구", "Help_Topic_PlsqlTools_Body",
            "작성한 PL/SQL을 더 꼼꼼히 살펴보는 도구들이에요. 정적 분석(LintScope)으로 잠재적인 문제를 미리 찾고, 코드를 보기 좋게 미화(CodePress)하거나 SPEC과 BODY를 나란히 보는 분할뷰(SpecBody)를 쓸 수 있어요. 실행 중 동작을 따라가려면 PL/SQL 디버거(코드탐정)로 한 줄씩 실행하며 변수 값을 감시(VarWatcher)하고, 어느 줄이 느린지 라인 프로파일러(LineProfiler)로 재보고, `DBMS_OUTPUT`으로 찍은 내용은 OutputStream 패널에서 볼 수 있어요. 느려질 자리를 짚어 주는 PL/SQL 튜닝 추천과, 분석 결과를 문서로 내보내는 미니 스펙은 따로 꼭지를 두었어요.",
            Array.Empty<string>(), null),

        new("IndexAdvice", S7Key, S7, "Help_Topic_IndexAdvice_Title", "인덱스 분석·추천", "Help_Topic_IndexAdvice_Body",
            "조회가 느릴 때 어떤 인덱스를 더하면 좋을지 도움을 받을 수 있어요. 메뉴 `성능 > IndexWhisperer`를 누르면 대상 테이블·SQL을 분석해서 도움이 될 만한 인덱스를 추천해 줘요. 추천은 참고용이고, 실제로 만들지는 확인한 뒤에 정하면 돼요. (전문 도구는 모두 이렇게 메뉴에서 이름을 눌러 전용 창으로 열어요.)",
            new[] { "help_19_toolwindow_sample.png" }, null),

        new("PlsqlTuning", S7Key, S7, "Help_Topic_PlsqlTuning_Title", "PL/SQL 튜닝 추천 받기", "Help_Topic_PlsqlTuning_Body",
            "PL/SQL 코드가 왜 느린지 짚어 주는 기능이에요. 메뉴 `개체` 또는 `PL/SQL`에서 PL/SQL 튜닝 추천을 고르면 돼요. ① 트리에서 프로시저·함수·패키지·트리거를 미리 골라 두었으면 그 오브젝트를 바로 분석하고, ② 고른 것이 없으면 「분석할 오브젝트 고르기」 창이 떠서 스키마·종류·이름으로 좁혀 여러 개를 한꺼번에 고를 수 있어요. ③ 결과는 다이어그램 뷰어의 튜닝 추천 탭에 쌓여요. 한 줄을 고르면 왜 느린지, 어떻게 바꾸면 되는지, 소스 어느 자리인지가 아래에 펼쳐져요. 지금 무엇을 보고 있는지는 맨 위 대상 줄에 늘 남아 있어요.",
            Array.Empty<string>(), null),

        new("SqlTuning", S7Key, S7, "Help_Topic_SqlTuning_Title", "SQL 튜닝 추천과 성능 비교", "Help_Topic_SqlTuning_Body",
            "편집기에서 SQL을 실행하거나 `실행 > 정적 분석 (LLM 없음)`을 고르면, 결과 아래 「최적화 힌트」 탭에 느려질 만한 자리가 모여요. 전체 스캔, `SELECT *`, 컬럼에 함수 씌우기, 암시적 형변환, `NOT IN` 서브쿼리, 리터럴 대신 바인드 변수 쓰기 같은 것들이에요. 줄마다 심각도 색과 왜 느린지, 바꿔 볼 SQL이 함께 나오고, 짚을 게 없으면 점검 완료라고 분명히 알려 줘요. 정말 빨라졌는지는 같은 탭 위쪽 성능 비교에서 재봐요 — 고친 SQL을 넣고 실행하면 원본과 나란히 읽은 블록 수·걸린 시간·정렬 횟수를 보여줘요. 실행 전에 한 번 묻고, 읽기 SQL이 아니면 실행하지 않아요.",
            Array.Empty<string>(), null),

        new("Monitor", S7Key, S7, "Help_Topic_Monitor_Title", "세션·락·테이블스페이스 모니터", "Help_Topic_Monitor_Body",
            "지금 데이터베이스에서 무슨 일이 벌어지는지 지켜볼 수 있어요. 메뉴 `도구 > 모니터링`을 열면 접속된 세션 목록, 서로 기다리며 막혀 있는 락(Lock), 테이블스페이스의 사용량을 볼 수 있어요. 문제를 일으키는 세션은 세션 제어(SessionControl)로 다룰 수 있고, DB가 살아 있는지 하트비트로 확인할 수 있어요. 더 자세히 보려면 경보 스트림(AlertStream)과 바인드 값 캡처(BindSpy)도 있어요 — AlertStream 은 `성능` 메뉴, BindSpy 는 `데이터` 메뉴에 있습니다.",
            new[] { "help_13b_capability_monitor.png" }, null),

        new("PerfTools", S7Key, S7, "Help_Topic_PerfTools_Title", "실행계획 비교·대기·통계", "Help_Topic_PerfTools_Body",
            "성능을 손볼 때 쓰는 도구들이에요. 같은 SQL의 실행계획이 예전과 지금 어떻게 달라졌는지 PlanDiff로 나란히 비교하고, 세션이 무엇을 기다리느라 느린지 대기 이벤트(WaitRadar)로 살펴봐요. 옵티마이저가 좋은 계획을 세우도록 통계를 수집·관리하려면 StatManager(DBMS_STATS)를 써요. 더 깊은 성능 분석이 필요하면 AWR 보고서(AWRViewer)와 SQL 튜닝 어드바이저(TuneAdvisor)를 쓸 수 있어요. 고치기 전과 후가 정말 빨라졌는지는 짐작 대신 재보면 돼요 — 「최적화 힌트」 탭의 성능 비교에서 원본 SQL과 고친 SQL을 차례로 실행해 읽은 블록 수와 걸린 시간을 나란히 보여줘요. 대기 이벤트나 계획 이력은 데이터 출처에 따라 라이선스가 필요할 수 있어, 그런 도구는 누르는 순간에만 확인해요.\n\n경고: AWRViewer · TuneAdvisor · PlanDiff 는 라이선스가 있을 때만 여세요. 여는 순간 조회가 유료 사용으로 집계될 수 있습니다. 이 도구들은 메뉴를 눌러 여는 그 순간에만 권한과 이용 가능 여부를 확인하고, 미리 조회하지 않아요. 더 자세한 내용은 강좌 「9강. AWR·튜닝 어드바이저 (라이선스 주의)」에 있어요.",
            Array.Empty<string>(), null),

        new("ToolWindowPattern", S8Key, S8, "Help_Topic_ToolWindowPattern_Title", "전문 도구는 여는 방법이 모두 같아요", "Help_Topic_ToolWindowPattern_Body",
            "이 프로그램에는 IndexWhisperer(인덱스 추천)·Lock 모니터·DDL 변경 이력·데이터 마스킹처럼 특정 상황에 쓰는 전문 도구가 있어요. 전부 사용법이 같아요 — 메뉴에서 이름을 클릭하면 그 도구 전용 화면이 열려요. 예를 들어 `성능 > IndexWhisperer`를 누르면 인덱스를 추천해 주는 전용 창이 뜨는 것처럼요. 각 도구가 무슨 일을 하는지는 메뉴 이름 자체가 설명하도록 지어져 있고(예: `DataMask — PII 마스킹`), 도구 안에서도 버튼에 마우스를 올리면 설명이 떠요. 어느 도구가 어떤 목적(성능·데이터·PL/SQL·DDL)에 속하는지는 기능 지도 그림으로 훑어볼 수 있고, 권한이 없는 도구는 미리 취소선으로 알려줘요.",
            new[] { "help_19_toolwindow_sample.png", "help_20_feature_map.png", "help_22_tool_overview.png" }, null),

        new("DataQuality", S8Key, S8, "Help_Topic_DataQuality_Title", "데이터 관리·품질 도구", "Help_Topic_DataQuality_Body",
            "데이터를 옮기고 다듬고 점검하는 도구들이 `데이터` 메뉴에 모여 있어요. 데이터를 내보내고(DataShot)·가져오고(DataBeam)·다른 DB로 복사(DataBridge)할 수 있고, 두 곳의 데이터를 행 단위로 비교(DataDiff)하거나 컬럼 특성을 요약(DataProfiler)할 수 있어요. 개인정보가 든 컬럼은 마스킹(DataMask)하고 민감 컬럼을 자동으로 찾아(SensitiveShield)줘요. 참조가 끊긴 고아 레코드(OrphanHunter)나 품질 규칙 위반을 점검하고, FK 관계를 지키는 테스트 데이터(SmartSeed)도 만들 수 있어요.",
            Array.Empty<string>(), null),

        new("ToolIndex", S8Key, S8, "Help_Topic_ToolIndex_Title", "전문 도구 한눈에 보기", "Help_Topic_ToolIndex_Body",
            "이 프로그램의 전문 도구는 모두 메뉴에서 이름을 눌러 전용 창으로 열어요. 도구는 성능·데이터·PL/SQL·DDL 갈래로 나뉘고, 쓸 수 없는 도구는 메뉴에서 취소선으로 미리 알려줘요. 어떤 도구가 어디에 있는지는 시작하기의 기능 지도 그림으로 한눈에 볼 수 있어요. AWRViewer·TuneAdvisor·PlanDiff 는 라이선스가 있을 때만 여세요 — 여는 순간 조회가 유료 사용으로 집계될 수 있어요.",
            Array.Empty<string>(), null),

        new("Capability", S9Key, S9, "Help_Topic_Capability_Title", "못 쓰는 기능 미리 알림 (권한 표시)", "Help_Topic_Capability_Body",
            "접속한 계정에 권한이 없는 기능은 메뉴에서 글자에 취소선이 그어지고 빨간 X 아이콘이 붙어요. 클릭해도 실행되지 않고, 마우스를 올리면 \"권한 없음\"이라는 안내가 떠요. 미리 알려주기 때문에 실행해봤다가 오류를 만나는 일이 줄어들어요. 다만 권한을 '확인 못 한(모름)' 기능은 막지 않아요 — 눌러 보고 데이터베이스가 알려주는 사유로 판단해요. 막힌 메뉴를 누르면 왜 막혔는지와 필요한 GRANT 문을 안내해 줘요.",
            new[] { "help_13_capability_blocked.png", "help_13c_capability_data.png" }, null),

        new("CapRecheck", S9Key, S9, "Help_Topic_CapRecheck_Title", "권한이 바뀌었을 때", "Help_Topic_CapRecheck_Body",
            "관리자가 계정 권한을 바꿔줬는데 화면은 그대로 취소선이 남아있다면, 메뉴 `연결(C) > 권한 다시 확인`을 눌러보세요. 다시 접속하지 않고도 현재 권한을 새로 확인해서 메뉴 표시를 갱신해줘요.",
            new[] { "help_14_cap_recheck.png" }, null),

        new("Shortcuts", S9Key, S9, "Help_Topic_Shortcuts_Title", "손에 익은 키로 단축키 바꾸기", "Help_Topic_Shortcuts_Body",
            "메뉴 `도구 → 옵션`을 열고 왼쪽에서 단축키를 고르면, 기능마다 어떤 키가 걸려 있는지 표로 볼 수 있어요. ① 바꾸고 싶은 줄을 고르고 ② 다시 지정 단추를 누르거나 그 줄을 두 번 누른 뒤 ③ 원하는 키 조합을 그대로 눌러 주세요. 같은 키가 다른 기능에도 걸려 있으면 충돌 칸과 아래 안내줄에 어떤 기능과 겹치는지 바로 표시돼요 — 모르고 덮어쓰는 일이 없어요. 한 줄만 처음 값으로 되돌리는 단추와 전부 되돌리는 단추가 따로 있어요. 저장을 누르면 메뉴 오른쪽에 보이는 키 안내도 함께 바뀌어요.",
            Array.Empty<string>(), null),

        new("Theme", S9Key, S9, "Help_Topic_Theme_Title", "화면 색상·언어 바꾸기", "Help_Topic_Theme_Body",
            "메뉴 `도구 → 테마`에서 `Dark`, `Light`, `Monokai`, `Solarized` 중 원하는 테마를 골라 화면 전체 색상을 바꿀 수 있어요. 기본값은 `Light`예요. 오래 화면을 보는 작업이면 어두운 테마가 눈이 덜 피로할 수 있어요. UI 언어는 메뉴 `도구 → 언어`에서 한국어·일본어·영어 중에 골라 바꿀 수 있고, 바꾸면 화면 글자가 곧바로 그 언어로 바뀌어요. 손에 익은 키로 바꾸고 싶으면 메뉴 `도구 → 옵션`의 단축키 화면에서 기능마다 키를 다시 정할 수 있어요 — 자세한 방법은 「손에 익은 키로 단축키 바꾸기」 꼭지를 보세요.",
            new[] { "help_18_theme.png" }, null),

        new("Tutorial", S9Key, S9, "Help_Topic_Tutorial_Title", "화면 안내(튜토리얼)", "Help_Topic_Tutorial_Body",
            "`F1` 키를 누르거나 메뉴 `도움말 > 튜토리얼 켜기/끄기`를 누르면 튜토리얼이 켜지고, 다시 누르면 꺼져요. 튜토리얼을 켜면, 안내 단계가 있는 도구 창에서만 안내가 겹쳐 나옵니다. 지금 안내가 있는 도구: BindSpy · QueryNote · SnippetVault.\n\n1. `도움말 > 튜토리얼 켜기/끄기`(또는 `F1`)를 눌러 튜토리얼을 켭니다.\n2. 안내가 있는 도구 창(BindSpy · QueryNote · SnippetVault 중 하나)을 엽니다 — 그 창 위에 단계별 안내가 겹쳐 나옵니다.",
            new[] { "help_17_tutorial.png" }, null),

        new("HelpUsage", S9Key, S9, "Help_Topic_HelpUsage_Title", "이 도움말 창을 쓰는 법", "Help_Topic_HelpUsage_Body",
            "도움말 창 맨 위에는 일반 도움말·SQL 튜닝 강좌·PL/SQL 강좌 세 개의 탭이 있어요. 탭을 누르면 왼쪽 목차와 오른쪽 본문이 그 영역 것만 남아서 찾는 자리가 확 좁아져요. 왼쪽 목차는 섹션 아래 꼭지가 놓인 두 단이고, 꼭지를 누르면 오른쪽 본문이 그 자리로 바로 움직여요. 목차와 본문 사이의 경계선을 끌면 목차 너비를 바꿀 수 있어요. 본문의 그림은 눌러서 크게 볼 수 있고, 닫을 때는 그림 밖을 누르거나 오른쪽 위 닫기 단추, 또는 `Esc` 키를 쓰면 돼요. 화면 언어를 바꾸면 도움말 글도 그 언어로 다시 나와요.",
            Array.Empty<string>(), null),

        // ── SQL 튜닝 강좌 ─────

        new("TuneIntro", S10Key, S10, "Help_Topic_TuneIntro_Title", "1강. 튜닝이란 무엇인가 — 일량과 논리읽기", "Help_Topic_TuneIntro_Body",
            "SQL 튜닝은 \"같은 결과를 더 적은 일(work)로 얻게 만드는 일\"이에요. 여기서 일의 크기를 재는 가장 좋은 잣대는 시간(초)이 아니라 논리적 읽기 수(logical reads, 블록을 몇 번 만졌는가)예요. 시간은 장비·캐시·부하에 따라 출렁이지만 논리읽기는 실행계획이 좋아지면 정직하게 줄어들거든요. 그래서 튜닝의 첫걸음은 \"이 SQL이 몇 블록을 읽는가\"를 보는 것이고, 목표는 \"필요한 행에만 손이 닿게\" 하는 거예요. 30만 건 테이블에서 8천 건만 필요한데 전체를 훑고 있다면, 그 차이가 바로 튜닝의 여지예요. 이 강좌는 실행계획 읽는 법부터 시작해 인덱스·조인·통계·재작성까지, 실제로 실행해 볼 수 있는 예제 스키마 위에서 하나씩 다뤄요.",
            Array.Empty<string>(), null),

        new("TunePlan", S10Key, S10, "Help_Topic_TunePlan_Title", "2강. 실행계획 읽는 법", "Help_Topic_TunePlan_Body",
            "실행계획은 옵티마이저가 \"이 SQL을 이렇게 처리하겠다\"고 세운 설계도예요. 보는 방법은 세 가지가 있어요. ① `EXPLAIN PLAN FOR ...` 뒤에 `DBMS_XPLAN.DISPLAY` — 실제로 실행하지 않고 예상 계획만 봐요. ② SQL*Plus의 `SET AUTOTRACE ON` — 실행하면서 계획과 논리읽기 통계를 함께 봐요(클라이언트 기능이라 과금과 무관해요). ③ `DBMS_XPLAN.DISPLAY_CURSOR` — 방금 실제로 실행된 커서의 진짜 계획을 봐요. 계획은 안쪽(들여쓰기 깊은 곳)부터 바깥으로, 위에서 아래로 읽어요. `TABLE ACCESS FULL`은 전체 스캔, `INDEX RANGE SCAN`은 인덱스 범위 접근이에요. 특히 예상 행수(E-Rows)와 실제 행수(A-Rows)가 크게 벌어지면 통계가 틀렸다는 신호예요 — 그 지점이 대개 튜닝의 시작점이에요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "-- 실제 실행 없이 예상 계획 보기\n" +
                    "EXPLAIN PLAN FOR\n" +
                    "SELECT e.empno, e.ename, d.dname\n" +
                    "  FROM emp e JOIN dept d ON d.deptno = e.deptno\n" +
                    " WHERE e.sal >= 3000;\n" +
                    "\n" +
                    "SELECT * FROM TABLE(DBMS_XPLAN.DISPLAY);\n" +
                    "\n" +
                    "-- SQL*Plus 클라이언트 기능(무과금): 실행하며 계획+논리읽기 통계\n" +
                    "SET AUTOTRACE ON;\n" +
                    "SELECT * FROM emp WHERE deptno = 10;"),
                new(CapPlan, CapPlanF,
                    "------------------------------------------------------------------\n" +
                    "| Id | Operation                     | Name    | Rows | Cost |\n" +
                    "------------------------------------------------------------------\n" +
                    "|  0 | SELECT STATEMENT              |         |    6 |    7 |\n" +
                    "|  1 |  NESTED LOOPS                 |         |    6 |    7 |\n" +
                    "|  2 |   TABLE ACCESS FULL           | EMP     |    6 |    3 |\n" +
                    "|  3 |   TABLE ACCESS BY INDEX ROWID | DEPT    |    1 |    1 |\n" +
                    "|* 4 |    INDEX UNIQUE SCAN          | PK_DEPT |    1 |    0 |\n" +
                    "------------------------------------------------------------------\n" +
                    "Predicate Information:\n" +
                    "   4 - access(\"D\".\"DEPTNO\"=\"E\".\"DEPTNO\")"),
            }),

        new("TuneSchema", S10Key, S10, "Help_Topic_TuneSchema_Title", "3강. 실습 스키마 만들기 (따라하기)", "Help_Topic_TuneSchema_Body",
            "이 강좌의 모든 예제는 아래 실습 스키마 위에서 돌아가요. `ot_orders`는 30만 건짜리 주문 테이블이고(주문번호·고객번호·주문일·상태·금액·메모·자리채움 컬럼), `ot_bad_cust`는 500건짜리 대상 고객 테이블이에요. 아래 스크립트를 SQL 탭에 붙여 전체 실행하면 표·더미데이터·인덱스·통계가 한 번에 만들어져요(`CONNECT BY`로 행을 불려 만들어요). INSERT가 있으니 실제 반영(COMMIT)까지 되어야 데이터가 남아요. 이미 표가 있으면 아래 정리(DROP) 스크립트를 먼저 돌리세요. 이 스키마는 SQL 튜닝 강좌와 PL/SQL 강좌가 함께 써요. ⚠ 실습은 개발/테스트 계정에서 하세요 — 운영 스키마에 만들지 마세요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapSchema, CapSchemaF,
                    "CREATE TABLE ot_orders (\n" +
                    "  order_id  NUMBER        NOT NULL,\n" +
                    "  cust_no   VARCHAR2(20)  NOT NULL,\n" +
                    "  order_dt  DATE          NOT NULL,\n" +
                    "  status    VARCHAR2(10),\n" +
                    "  amount    NUMBER(12,2),\n" +
                    "  memo      VARCHAR2(200),\n" +
                    "  pad       VARCHAR2(400)\n" +
                    ");\n" +
                    "\n" +
                    "CREATE TABLE ot_bad_cust (\n" +
                    "  cust_no VARCHAR2(20) NOT NULL,\n" +
                    "  use_yn  VARCHAR2(1)\n" +
                    ");\n" +
                    "\n" +
                    "INSERT INTO ot_orders (order_id, cust_no, order_dt, status, amount, memo, pad)\n" +
                    "SELECT ROWNUM,\n" +
                    "       TO_CHAR(100000 + MOD(ROWNUM, 50000)),\n" +
                    "       DATE '2023-01-01' + MOD(ROWNUM, 1095),\n" +
                    "       CASE MOD(ROWNUM, 10) WHEN 0 THEN NULL ELSE 'A' END,\n" +
                    "       ROUND(DBMS_RANDOM.VALUE(1000, 900000), 2),\n" +
                    "       '주문 메모 ' || ROWNUM,\n" +
                    "       RPAD('X', 380, 'X')\n" +
                    "  FROM (SELECT 1 FROM dual CONNECT BY LEVEL <= 1000),\n" +
                    "       (SELECT 1 FROM dual CONNECT BY LEVEL <= 300);\n" +
                    "\n" +
                    "INSERT INTO ot_bad_cust (cust_no, use_yn)\n" +
                    "SELECT TO_CHAR(100000 + (ROWNUM * 97)), 'Y'\n" +
                    "  FROM (SELECT 1 FROM dual CONNECT BY LEVEL <= 500);\n" +
                    "\n" +
                    "COMMIT;\n" +
                    "\n" +
                    "CREATE INDEX ix_ord_dt     ON ot_orders (order_dt);\n" +
                    "CREATE INDEX ix_ord_cust   ON ot_orders (cust_no);\n" +
                    "CREATE INDEX ix_ord_status ON ot_orders (status);\n" +
                    "CREATE INDEX ix_bad_cust   ON ot_bad_cust (cust_no);\n" +
                    "\n" +
                    "BEGIN\n" +
                    "  DBMS_STATS.GATHER_TABLE_STATS(USER, 'OT_ORDERS',   cascade => TRUE);\n" +
                    "  DBMS_STATS.GATHER_TABLE_STATS(USER, 'OT_BAD_CUST', cascade => TRUE);\n" +
                    "END;\n" +
                    "/\n" +
                    "\n" +
                    "SELECT COUNT(*) AS 주문건수 FROM ot_orders;"),
                new(CapCleanup, CapCleanupF,
                    "-- 표가 없으면 ORA-00942 가 나는데 정상이에요(없는 걸 지우려 해서).\n" +
                    "DROP TABLE ot_orders   PURGE;\n" +
                    "DROP TABLE ot_bad_cust PURGE;"),
            }),

        new("TuneIndexBasic", S10Key, S10, "Help_Topic_TuneIndexBasic_Title", "4강. 인덱스 기초 — B-Tree·결합·비트맵·함수기반", "Help_Topic_TuneIndexBasic_Body",
            "인덱스는 책 뒤의 찾아보기와 같아요. 전체를 훑지 않고 원하는 값으로 바로 가게 해줘요. ① B-Tree 인덱스는 가장 흔한 기본형으로, 등호·범위·정렬에 두루 잘 맞아요(카디널리티가 높은 컬럼일수록 효과적). ② 결합(복합) 인덱스는 여러 컬럼을 묶은 것으로, 조건에서 함께 자주 쓰는 컬럼을 선택도 높은 순서로 앞에 둬요 — 앞 컬럼(선두 컬럼)이 조건에 없으면 잘 안 타요. ③ 비트맵 인덱스는 상태값처럼 값 종류가 적은(카디널리티 낮은) 컬럼에, 갱신이 드문 읽기 위주 시스템(DW)에 맞아요 — OLTP에서 동시 갱신이 많으면 오히려 락 경합을 일으켜요. ④ 함수 기반 인덱스는 `TO_CHAR(order_dt,'YYYYMM')`처럼 컬럼을 가공해서 조회할 때, 그 가공식 자체에 인덱스를 걸어요. 인덱스는 공짜가 아니에요 — INSERT/UPDATE/DELETE 때 함께 갱신되므로, 조회 이득과 갱신 비용을 저울질해서 필요한 만큼만 만들어요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "-- ① B-Tree(기본): 등호·범위·정렬에 두루 맞음\n" +
                    "CREATE INDEX ix_ord_dt ON ot_orders (order_dt);\n" +
                    "\n" +
                    "-- ② 결합(복합) 인덱스: 함께 쓰는 컬럼을 선택도 높은 순으로\n" +
                    "CREATE INDEX ix_ord_cust_dt ON ot_orders (cust_no, order_dt);\n" +
                    "\n" +
                    "-- ③ 비트맵: 카디널리티 낮은 컬럼(상태), 읽기 위주 시스템\n" +
                    "CREATE BITMAP INDEX ix_ord_status_bmp ON ot_orders (status);\n" +
                    "\n" +
                    "-- ④ 함수 기반: 컬럼을 가공해 조회할 때 그 식에 인덱스\n" +
                    "CREATE INDEX ix_ord_ym ON ot_orders (TO_CHAR(order_dt, 'YYYYMM'));"),
            }),

        new("TuneIndexKill", S10Key, S10, "Help_Topic_TuneIndexKill_Title", "5강. 인덱스를 죽이는 실수들", "Help_Topic_TuneIndexKill_Body",
            "인덱스를 만들어 두고도 못 타는 가장 흔한 원인은 \"컬럼을 가공해 버리는 것\"이에요. WHERE 절에서 인덱스 컬럼에 함수를 씌우거나 형변환이 일어나면, 옵티마이저는 그 인덱스를 쓸 수 없어 전체 스캔으로 떨어져요. ① 날짜 함수: `TO_CHAR(order_dt,'YYYYMM')='202403'`처럼 컬럼을 감싸면 `ix_ord_dt`를 못 타요 — 범위 조건(`>= AND <`)으로 바꾸면 인덱스 범위 스캔이 돼요. ② 암시적 형변환: `cust_no`(VARCHAR2)를 숫자와 비교하면 오라클이 `TO_NUMBER(cust_no)`로 컬럼을 변환해 인덱스가 무력화돼요 — 값 쪽에 따옴표를 붙여 자료형을 맞춰요. ③ NVL로 감싼 조건: `NVL(status,'A')='A'`도 컬럼을 가공한 것이라 인덱스를 못 써요 — `(status='A' OR status IS NULL)`로 분해하면 인덱스 경로가 열려요. 핵심 원칙은 \"인덱스 컬럼은 조건의 왼쪽에서 맨몸으로 두고, 가공은 값(오른쪽)에서 한다\"예요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapBefore, CapBeforeF,
                    "-- ① 날짜 함수로 컬럼을 감싸 IX_ORD_DT 를 못 탐(전체 스캔)\n" +
                    "SELECT order_id, cust_no, order_dt, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE TO_CHAR(order_dt, 'YYYYMM') = '202403'\n" +
                    " ORDER BY order_dt;"),
                new(CapAfter, CapAfterF,
                    "-- 범위 조건으로 바꾸면 IX_ORD_DT 범위 스캔\n" +
                    "SELECT order_id, cust_no, order_dt, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE order_dt >= DATE '2024-03-01'\n" +
                    "   AND order_dt <  DATE '2024-04-01'\n" +
                    " ORDER BY order_dt;"),
                new(CapBefore, CapBeforeF,
                    "-- ② 암시적 형변환: VARCHAR2 컬럼을 숫자와 비교 → TO_NUMBER(cust_no)\n" +
                    "SELECT order_id, cust_no, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE cust_no = 123456;"),
                new(CapAfter, CapAfterF,
                    "-- 값 쪽에 따옴표를 붙여 자료형을 맞추면 IX_ORD_CUST 사용\n" +
                    "SELECT order_id, cust_no, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE cust_no = '123456';"),
                new(CapBefore, CapBeforeF,
                    "-- ③ NVL 로 컬럼을 감싸 IX_ORD_STATUS 를 못 탐\n" +
                    "SELECT order_id, cust_no, status, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE NVL(status, 'A') = 'A'\n" +
                    "   AND order_dt >= DATE '2024-06-01'\n" +
                    "   AND order_dt <  DATE '2024-06-08';"),
                new(CapAfter, CapAfterF,
                    "-- NVL 을 분해하면 status 인덱스 경로가 열림\n" +
                    "SELECT order_id, cust_no, status, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE (status = 'A' OR status IS NULL)\n" +
                    "   AND order_dt >= DATE '2024-06-01'\n" +
                    "   AND order_dt <  DATE '2024-06-08';"),
            }),

        new("TuneJoin", S10Key, S10, "Help_Topic_TuneJoin_Title", "6강. 조인 튜닝 — NL·Hash·Sort Merge", "Help_Topic_TuneJoin_Body",
            "테이블 두 개를 잇는 방법(조인 방식)은 크게 셋이에요. ① Nested Loops(NL)는 한쪽(구동 테이블)의 행마다 다른 쪽을 인덱스로 찔러보는 방식으로, 구동 집합이 작고 반대쪽에 좋은 인덱스가 있을 때 빨라요(OLTP의 소량 조회). ② Hash Join은 한쪽으로 해시 테이블을 만들어 다른 쪽을 훑는 방식으로, 큰 집합끼리 등호 조인할 때 강해요(DW의 대량 조회). ③ Sort Merge는 양쪽을 정렬해 맞물리는 방식으로, 등호가 아닌 범위 조인이나 이미 정렬된 데이터에 맞아요. 조인 순서(어느 걸 먼저 구동할지)도 성능을 가르는데, 대개 결과 행이 적은 쪽을 먼저 구동하는 게 유리해요. 옵티마이저가 대부분 잘 고르지만, 통계가 낡았거나 데이터 분포가 특이하면 힌트로 방향을 지정해 실측 비교할 수 있어요 — `LEADING`(순서), `USE_NL`/`USE_HASH`(방식). 힌트는 최후의 수단이고, 먼저 통계와 인덱스를 점검하는 게 순서예요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapBefore, CapBeforeF,
                    "-- 조인 방식/순서를 옵티마이저에 맡긴 원본\n" +
                    "SELECT o.order_id, o.cust_no, o.amount\n" +
                    "  FROM ot_orders o, ot_bad_cust b\n" +
                    " WHERE o.cust_no = b.cust_no\n" +
                    "   AND o.order_dt >= DATE '2024-01-01'\n" +
                    "   AND o.order_dt <  DATE '2024-07-01';"),
                new(CapAfter, CapAfterF,
                    "-- 힌트로 방식/순서를 고정해 실측 비교(후보들을 서로 겨뤄 봄)\n" +
                    "-- (가) 작은 ot_bad_cust 를 먼저 구동하는 Nested Loops\n" +
                    "SELECT /*+ LEADING(b o) USE_NL(o) INDEX(o ix_ord_cust) */\n" +
                    "       o.order_id, o.cust_no, o.amount\n" +
                    "  FROM ot_orders o, ot_bad_cust b\n" +
                    " WHERE o.cust_no = b.cust_no\n" +
                    "   AND o.order_dt >= DATE '2024-01-01'\n" +
                    "   AND o.order_dt <  DATE '2024-07-01';\n" +
                    "\n" +
                    "-- (나) 대량이면 Hash Join 이 유리할 수 있음\n" +
                    "SELECT /*+ USE_HASH(o b) */\n" +
                    "       o.order_id, o.cust_no, o.amount\n" +
                    "  FROM ot_orders o, ot_bad_cust b\n" +
                    " WHERE o.cust_no = b.cust_no\n" +
                    "   AND o.order_dt >= DATE '2024-01-01'\n" +
                    "   AND o.order_dt <  DATE '2024-07-01';"),
            }),

        new("TuneStats", S10Key, S10, "Help_Topic_TuneStats_Title", "7강. 옵티마이저와 통계 — 히스토그램·카디널리티", "Help_Topic_TuneStats_Body",
            "오라클의 옵티마이저는 비용 기반(CBO)이에요 — 여러 실행 방법의 비용을 견적내 가장 싼 걸 골라요. 이 견적의 재료가 바로 통계예요. 테이블 행 수, 컬럼별 값의 개수(NDV)와 분포, 인덱스 높이 같은 통계가 정확해야 옵티마이저가 카디널리티(각 단계에서 몇 행이 나올지)를 옳게 추정하고 좋은 계획을 세워요. 통계가 낡으면 추정이 어긋나 엉뚱한 계획이 나와요 — 실행계획에서 E-Rows와 A-Rows가 크게 벌어지는 게 그 증상이에요. 값이 고르게 분포하지 않은 컬럼(예: 상태값 대부분이 'A')에는 히스토그램이 있어야 옵티마이저가 \"이 값은 흔하고 저 값은 드물다\"를 알 수 있어요. 통계 수집은 `DBMS_STATS.GATHER_TABLE_STATS`로 해요(무과금). 보통은 오라클의 자동 통계 수집 작업에 맡기되, 대량 적재 직후처럼 데이터가 확 바뀐 뒤에는 수동으로 다시 모아 주는 게 좋아요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "-- 통계 수집(무과금). method_opt 로 히스토그램을 자동 판단하게 맡김\n" +
                    "BEGIN\n" +
                    "  DBMS_STATS.GATHER_TABLE_STATS(\n" +
                    "    ownname    => USER,\n" +
                    "    tabname    => 'OT_ORDERS',\n" +
                    "    method_opt => 'FOR ALL COLUMNS SIZE AUTO',  -- 필요한 컬럼에만 히스토그램\n" +
                    "    cascade    => TRUE,                          -- 인덱스 통계까지 함께\n" +
                    "    estimate_percent => DBMS_STATS.AUTO_SAMPLE_SIZE);\n" +
                    "END;\n" +
                    "/\n" +
                    "\n" +
                    "-- 수집된 통계 확인\n" +
                    "SELECT table_name, num_rows, last_analyzed\n" +
                    "  FROM user_tables\n" +
                    " WHERE table_name = 'OT_ORDERS';"),
            }),

        new("TuneRewrite", S10Key, S10, "Help_Topic_TuneRewrite_Title", "8강. SQL 재작성과 흔한 안티패턴", "Help_Topic_TuneRewrite_Body",
            "같은 결과를 내는 SQL도 어떻게 쓰느냐에 따라 일량이 크게 달라져요. 자주 만나는 안티패턴 네 가지예요. ① `NOT IN` 서브쿼리: NULL이 섞이면 3치 논리 때문에 안티조인 변환이 막혀 느려져요 — `NOT EXISTS`로 바꾸면 안티조인으로 잘 풀리고 NULL도 안전해요. ② `SELECT *`: 필요 없는 컬럼(여기선 400바이트짜리 pad까지)을 다 읽고 전송해요 — 쓸 컬럼만 명시하면 인출량과 네트워크 비용이 줄어요. ③ 불필요한 `UNION`: 두 분기가 겹치지 않는데 `UNION`을 쓰면 중복 제거를 위한 정렬이 통째로 들어가요 — 겹치지 않음을 알면 `UNION ALL`로 정렬을 없애요. ④ `ROWNUM`과 `ORDER BY`의 순서 함정: `ROWNUM`은 정렬 전에 매겨져서, `WHERE ROWNUM<=10 ... ORDER BY`는 \"상위 10건\"이 아니라 \"아무 10건을 뽑아 정렬한 것\"이에요(성능이 아니라 정확성 버그) — `FETCH FIRST 10 ROWS ONLY`를 쓰면 진짜 상위 10건이 나와요. 이 밖에 컬럼에 함수 씌우기, 암시적 형변환, 바인드 변수 대신 리터럴로 하드파싱 유발하기도 흔한 함정이에요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapBefore, CapBeforeF,
                    "-- ① NOT IN: NULL 이 섞이면 안티조인 변환이 제한됨\n" +
                    "SELECT o.order_id, o.cust_no, o.amount\n" +
                    "  FROM ot_orders o\n" +
                    " WHERE o.order_dt >= DATE '2024-01-01'\n" +
                    "   AND o.order_dt <  DATE '2024-02-01'\n" +
                    "   AND o.cust_no NOT IN (SELECT b.cust_no FROM ot_bad_cust b);"),
                new(CapAfter, CapAfterF,
                    "-- NOT EXISTS 로 바꾸면 안티조인으로 풀리고 NULL 안전\n" +
                    "SELECT o.order_id, o.cust_no, o.amount\n" +
                    "  FROM ot_orders o\n" +
                    " WHERE o.order_dt >= DATE '2024-01-01'\n" +
                    "   AND o.order_dt <  DATE '2024-02-01'\n" +
                    "   AND NOT EXISTS (SELECT 1 FROM ot_bad_cust b\n" +
                    "                    WHERE b.cust_no = o.cust_no);"),
                new(CapBefore, CapBeforeF,
                    "-- ② SELECT *: pad(400B)까지 전부 인출\n" +
                    "SELECT *\n" +
                    "  FROM ot_orders\n" +
                    " WHERE order_dt >= DATE '2024-03-01'\n" +
                    "   AND order_dt <  DATE '2024-04-01';"),
                new(CapAfter, CapAfterF,
                    "-- 필요한 컬럼만 명시 → 인출량 감소\n" +
                    "SELECT order_id, cust_no, order_dt, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE order_dt >= DATE '2024-03-01'\n" +
                    "   AND order_dt <  DATE '2024-04-01';"),
                new(CapBefore, CapBeforeF,
                    "-- ③ 겹치지 않는데 UNION → 중복 제거 정렬 발생\n" +
                    "SELECT order_id, cust_no, amount FROM ot_orders WHERE order_dt = DATE '2024-05-01'\n" +
                    "UNION\n" +
                    "SELECT order_id, cust_no, amount FROM ot_orders WHERE order_dt = DATE '2024-05-02';"),
                new(CapAfter, CapAfterF,
                    "-- UNION ALL 로 정렬 단계 제거\n" +
                    "SELECT order_id, cust_no, amount FROM ot_orders WHERE order_dt = DATE '2024-05-01'\n" +
                    "UNION ALL\n" +
                    "SELECT order_id, cust_no, amount FROM ot_orders WHERE order_dt = DATE '2024-05-02';"),
                new(CapBefore, CapBeforeF,
                    "-- ④ ROWNUM 은 정렬 전에 붙음 → '상위 10건'이 아님(정확성 버그)\n" +
                    "SELECT order_id, cust_no, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE order_dt >= DATE '2024-07-01'\n" +
                    "   AND ROWNUM <= 10\n" +
                    " ORDER BY amount DESC;"),
                new(CapAfter, CapAfterF,
                    "-- FETCH FIRST 로 '진짜 상위 10건'\n" +
                    "SELECT order_id, cust_no, amount\n" +
                    "  FROM ot_orders\n" +
                    " WHERE order_dt >= DATE '2024-07-01'\n" +
                    " ORDER BY amount DESC\n" +
                    " FETCH FIRST 10 ROWS ONLY;"),
            }),

        new("TuneAwrNote", S10Key, S10, "Help_Topic_TuneAwrNote_Title", "9강. AWR·튜닝 어드바이저 (라이선스 주의)", "Help_Topic_TuneAwrNote_Body",
            "더 깊은 성능 분석 도구로 AWR(자동 워크로드 저장소) 보고서와 SQL 튜닝 어드바이저가 있어요. AWR은 시간대별 대기 이벤트·상위 SQL·부하 추세를 담고, 튜닝 어드바이저는 SQL 하나를 분석해 인덱스·재작성·프로파일을 제안해요. 다만 ⚠ 이 둘은 오라클의 유료 옵션(Diagnostics Pack / Tuning Pack)에 속해요 — `DBA_HIST_*` 뷰를 조회하거나 `DBMS_SQLTUNE`을 실행하는 행위 자체가 라이선스 사용으로 집계될 수 있어요. 라이선스가 없는 환경에서 무심코 조회하면 고객사가 스스로 위반 기록을 만드는 셈이에요. 그래서 이 강좌는 이 기능들의 개념만 설명하고, 실행 가능한 조회 SQL은 예시로 넣지 않아요. 대신 앞 강의에서 다룬 `EXPLAIN PLAN`·`AUTOTRACE`·`DBMS_XPLAN`·`DBMS_STATS`는 과금과 무관하니 그것들로 충분히 튜닝할 수 있어요. AWR/튜닝 어드바이저가 정말 필요하면 먼저 라이선스 보유 여부를 관리자에게 확인하세요.",
            Array.Empty<string>(), null),

        // ── PL/SQL 강좌 ─────

        new("PlsqlIntro", S11Key, S11, "Help_Topic_PlsqlIntro_Title", "1강. PL/SQL이란 + 블록 구조", "Help_Topic_PlsqlIntro_Body",
            "PL/SQL은 오라클의 절차적 SQL 확장 언어예요. SQL만으로는 표현하기 어려운 변수·조건·반복·예외 처리를 담아 \"데이터베이스 안에서 도는 프로그램\"을 만들 수 있어요. 기본 단위는 블록(block)이고, 세 부분으로 이뤄져요. ① `DECLARE`(선언부, 선택) — 변수·커서·예외를 선언해요. ② `BEGIN ... END`(실행부, 필수) — 실제 로직이 들어가요. ③ `EXCEPTION`(예외부, 선택) — 오류가 났을 때 처리해요. 이름 없이 즉석에서 도는 블록을 익명 블록이라 하고, 이름을 붙여 DB에 저장하면 프로시저·함수가 돼요. 화면에 값을 찍어 보려면 `DBMS_OUTPUT.PUT_LINE`을 쓰고, 그 출력을 보려면 세션에서 `SET SERVEROUTPUT ON`을 켜요. 블록은 서로 중첩할 수 있어서, 큰 로직을 작은 블록으로 감싸 부분적으로 예외를 처리할 수도 있어요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "SET SERVEROUTPUT ON;   -- DBMS_OUTPUT 을 화면에 보이게\n" +
                    "\n" +
                    "DECLARE\n" +
                    "  v_msg VARCHAR2(100) := '안녕하세요, PL/SQL';   -- 선언부\n" +
                    "BEGIN\n" +
                    "  DBMS_OUTPUT.PUT_LINE(v_msg);                    -- 실행부\n" +
                    "EXCEPTION\n" +
                    "  WHEN OTHERS THEN                                -- 예외부\n" +
                    "    DBMS_OUTPUT.PUT_LINE('오류: ' || SQLERRM);\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlVars", S11Key, S11, "Help_Topic_PlsqlVars_Title", "2강. 변수·자료형 — %TYPE·%ROWTYPE", "Help_Topic_PlsqlVars_Body",
            "변수는 선언부에서 `이름 자료형;` 형태로 선언하고, `:=`로 값을 넣어요. 상수는 `CONSTANT`를 붙여요. 여기서 오라클이 주는 아주 유용한 도구가 `%TYPE`과 `%ROWTYPE`이에요. `테이블.컬럼%TYPE`은 그 컬럼과 똑같은 자료형으로 변수를 선언해요 — 나중에 컬럼 타입이 `VARCHAR2(20)`에서 `VARCHAR2(30)`으로 바뀌어도 코드를 고칠 필요가 없어요(자료형이 자동으로 따라와요). `테이블%ROWTYPE`은 그 테이블의 한 행 전체 구조를 담는 레코드 변수를 만들어요 — `SELECT * INTO 레코드`로 한 행을 통째로 받아서 `레코드.컬럼명`으로 각 필드에 접근해요. 이렇게 자료형을 테이블에 묶어 두면 스키마가 바뀌어도 잘 안 깨지는 코드가 돼요. 이게 하드코딩한 자료형보다 나은 이유예요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "DECLARE\n" +
                    "  v_no    ot_orders.order_id%TYPE;   -- 컬럼과 같은 자료형\n" +
                    "  v_row   ot_orders%ROWTYPE;         -- 행 전체 구조\n" +
                    "  c_rate  CONSTANT NUMBER := 0.1;    -- 상수\n" +
                    "BEGIN\n" +
                    "  SELECT * INTO v_row FROM ot_orders WHERE order_id = 1;\n" +
                    "  v_no := v_row.order_id;\n" +
                    "  DBMS_OUTPUT.PUT_LINE(v_no || ' / 금액=' || v_row.amount\n" +
                    "                       || ' / 부가=' || (v_row.amount * c_rate));\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlControl", S11Key, S11, "Help_Topic_PlsqlControl_Title", "3강. 제어문 — IF·CASE·LOOP", "Help_Topic_PlsqlControl_Body",
            "PL/SQL의 흐름 제어는 조건문과 반복문이에요. 조건문은 `IF ... THEN ... ELSIF ... ELSE ... END IF`로 갈래를 나눠요. 값에 따라 결과를 고르는 `CASE`는 문장으로도(`CASE ... END CASE`) 식으로도(`v := CASE WHEN ... THEN ... END`) 쓸 수 있어요. 반복문은 세 가지예요. ① 기본 `LOOP ... EXIT WHEN 조건 ... END LOOP` — `EXIT`로 빠져나와요. ② `FOR i IN 1..n LOOP` — 정해진 횟수만큼 돌아요(카운터는 자동 증가). ③ `WHILE 조건 LOOP` — 조건이 참인 동안 돌아요. 반복 안에서 `CONTINUE`로 이번 회차를 건너뛰거나 `EXIT`로 중단할 수 있어요. 주의할 점은, 대량 데이터를 한 행씩 반복 처리하면 느리다는 거예요 — 가능하면 집합 단위 SQL이나 나중에 배울 벌크 처리(BULK COLLECT/FORALL)를 먼저 고려하세요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "DECLARE\n" +
                    "  v_amt   NUMBER := 500000;\n" +
                    "  v_grade VARCHAR2(1);\n" +
                    "BEGIN\n" +
                    "  -- IF / ELSIF / ELSE\n" +
                    "  IF v_amt >= 500000 THEN v_grade := 'A';\n" +
                    "  ELSIF v_amt >= 100000 THEN v_grade := 'B';\n" +
                    "  ELSE v_grade := 'C';\n" +
                    "  END IF;\n" +
                    "\n" +
                    "  -- CASE 식\n" +
                    "  v_grade := CASE WHEN v_amt >= 500000 THEN 'A' ELSE 'B' END;\n" +
                    "\n" +
                    "  -- FOR 루프\n" +
                    "  FOR i IN 1 .. 3 LOOP\n" +
                    "    CONTINUE WHEN i = 2;   -- 2회차 건너뜀\n" +
                    "    DBMS_OUTPUT.PUT_LINE('회차 ' || i || ' 등급=' || v_grade);\n" +
                    "  END LOOP;\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlSql", S11Key, S11, "Help_Topic_PlsqlSql_Title", "4강. SQL 결합 — SELECT INTO·DML·암시적 커서", "Help_Topic_PlsqlSql_Body",
            "PL/SQL의 진짜 힘은 SQL을 코드 안에 그대로 녹여 쓰는 데 있어요. 한 행을 변수로 받을 때는 `SELECT ... INTO 변수 ...`를 써요 — 단, 이건 정확히 1행이어야 해요. 0행이면 `NO_DATA_FOUND`, 2행 이상이면 `TOO_MANY_ROWS` 예외가 나요(그래서 예외 처리를 함께 두는 게 안전해요). INSERT/UPDATE/DELETE 같은 DML도 블록 안에서 바로 실행해요. 이렇게 이름 없이 실행되는 SQL을 암시적 커서라 하고, 그 결과를 `SQL%` 속성으로 알 수 있어요 — `SQL%ROWCOUNT`(영향받은 행 수), `SQL%FOUND`/`SQL%NOTFOUND`(행이 있었는지). 변경은 `COMMIT`으로 확정하고 `ROLLBACK`으로 되돌려요. 값은 항상 변수/바인드로 다루고 문자열을 이어 붙여 SQL을 만들지 마세요 — 하드파싱과 인젝션을 부르거든요(동적 SQL은 9강에서).",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "DECLARE\n" +
                    "  v_amt ot_orders.amount%TYPE;\n" +
                    "BEGIN\n" +
                    "  -- SELECT INTO: 정확히 1행이어야 함\n" +
                    "  SELECT amount INTO v_amt FROM ot_orders WHERE order_id = 1;\n" +
                    "  DBMS_OUTPUT.PUT_LINE('1번 주문 금액=' || v_amt);\n" +
                    "\n" +
                    "  -- DML + 암시적 커서 속성\n" +
                    "  UPDATE ot_orders SET status = 'A' WHERE status IS NULL;\n" +
                    "  DBMS_OUTPUT.PUT_LINE('갱신 건수=' || SQL%ROWCOUNT);\n" +
                    "  COMMIT;\n" +
                    "EXCEPTION\n" +
                    "  WHEN NO_DATA_FOUND THEN DBMS_OUTPUT.PUT_LINE('행 없음');\n" +
                    "  WHEN TOO_MANY_ROWS THEN DBMS_OUTPUT.PUT_LINE('행이 여러 개');\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlCursor", S11Key, S11, "Help_Topic_PlsqlCursor_Title", "5강. 명시적 커서", "Help_Topic_PlsqlCursor_Body",
            "여러 행을 한 행씩 훑어야 할 때는 명시적 커서를 써요. 선언부에서 `CURSOR 이름 IS SELECT ...`로 질의를 정의하고, 실행부에서 `OPEN`(질의 실행) → `FETCH ... INTO`(한 행씩 가져오기) → `CLOSE`(닫기) 순으로 다뤄요. 언제 멈출지는 커서 속성으로 판단해요 — `%NOTFOUND`(더 가져올 행 없음), `%FOUND`, `%ROWCOUNT`(지금까지 가져온 수), `%ISOPEN`. 이 OPEN/FETCH/CLOSE를 자동으로 해주는 편한 형태가 커서 FOR 루프예요 — `FOR r IN (SELECT ...) LOOP ... END LOOP`처럼 쓰면 반복 변수 `r`이 각 행이 되고 루프가 끝나면 커서가 알아서 닫혀요. 커서에 파라미터를 받을 수도 있어서(`CURSOR c(p ...) IS ...`), 같은 커서를 조건만 바꿔 여러 번 열 수 있어요. 대량이면 커서 반복보다 벌크 처리(8강)가 훨씬 빨라요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "DECLARE\n" +
                    "  CURSOR c_ord (p_status VARCHAR2) IS    -- 파라미터 커서\n" +
                    "    SELECT order_id, amount\n" +
                    "      FROM ot_orders\n" +
                    "     WHERE status = p_status\n" +
                    "       AND ROWNUM <= 5;\n" +
                    "  v_id  ot_orders.order_id%TYPE;\n" +
                    "  v_amt ot_orders.amount%TYPE;\n" +
                    "BEGIN\n" +
                    "  OPEN c_ord('A');\n" +
                    "  LOOP\n" +
                    "    FETCH c_ord INTO v_id, v_amt;\n" +
                    "    EXIT WHEN c_ord%NOTFOUND;\n" +
                    "    DBMS_OUTPUT.PUT_LINE(v_id || ' : ' || v_amt);\n" +
                    "  END LOOP;\n" +
                    "  CLOSE c_ord;\n" +
                    "\n" +
                    "  -- 커서 FOR 루프(OPEN/FETCH/CLOSE 자동)\n" +
                    "  FOR r IN (SELECT order_id, amount FROM ot_orders WHERE ROWNUM <= 3) LOOP\n" +
                    "    DBMS_OUTPUT.PUT_LINE('FOR: ' || r.order_id || ' / ' || r.amount);\n" +
                    "  END LOOP;\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlException", S11Key, S11, "Help_Topic_PlsqlException_Title", "6강. 예외 처리", "Help_Topic_PlsqlException_Body",
            "실행 중 오류가 나면 PL/SQL은 예외를 던지고, `EXCEPTION` 절이 그걸 받아 처리해요. 오라클이 미리 정의한 예외로 `NO_DATA_FOUND`(SELECT INTO 0행), `TOO_MANY_ROWS`(2행 이상), `DUP_VAL_ON_INDEX`(유니크 위반), `ZERO_DIVIDE` 등이 있어요. 어떤 예외인지 모를 때를 대비해 맨 마지막에 `WHEN OTHERS`를 두되, 그냥 삼키지 말고 `SQLCODE`(오류 번호)·`SQLERRM`(오류 메시지)를 남겨 원인을 알 수 있게 하세요 — 조용히 넘기면 진짜 0건인지 오류인지 구분이 안 돼요. 특정 ORA 오류에 이름을 붙이려면 `PRAGMA EXCEPTION_INIT`로 사용자 예외에 오류 번호를 묶어요. 업무 규칙 위반 같은 걸 내가 일부러 일으키려면 `RAISE_APPLICATION_ERROR(-20001~-20999, '메시지')`로 -20000번대 사용자 오류를 던져요. `RAISE`만 쓰면 지금 예외를 상위로 다시 던져요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "DECLARE\n" +
                    "  e_too_big EXCEPTION;\n" +
                    "  PRAGMA EXCEPTION_INIT(e_too_big, -20001);   -- 사용자 예외에 번호 묶기\n" +
                    "  v_amt ot_orders.amount%TYPE;\n" +
                    "BEGIN\n" +
                    "  SELECT amount INTO v_amt FROM ot_orders WHERE order_id = 1;\n" +
                    "  IF v_amt > 1000000 THEN\n" +
                    "    RAISE_APPLICATION_ERROR(-20001, '금액이 한도를 초과했습니다');\n" +
                    "  END IF;\n" +
                    "EXCEPTION\n" +
                    "  WHEN NO_DATA_FOUND THEN\n" +
                    "    DBMS_OUTPUT.PUT_LINE('해당 주문이 없습니다');\n" +
                    "  WHEN e_too_big THEN\n" +
                    "    DBMS_OUTPUT.PUT_LINE('사용자 정의 예외 발생');\n" +
                    "  WHEN OTHERS THEN   -- 삼키지 말고 원인을 남김\n" +
                    "    DBMS_OUTPUT.PUT_LINE('SQLCODE=' || SQLCODE || ' ' || SQLERRM);\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlModules", S11Key, S11, "Help_Topic_PlsqlModules_Title", "7강. 프로시저·함수·패키지·트리거", "Help_Topic_PlsqlModules_Body",
            "익명 블록을 이름 붙여 DB에 저장하면 재사용할 수 있는 저장 프로그램이 돼요. ① 프로시저는 어떤 작업을 수행해요 — `CREATE OR REPLACE PROCEDURE 이름(파라미터) IS ... BEGIN ... END`. 파라미터에는 `IN`(입력·기본), `OUT`(출력), `IN OUT`(입출력) 모드가 있어요. ② 함수는 값을 하나 돌려줘요 — `RETURN 자료형`을 선언하고 `RETURN 값`으로 반환해요. 함수는 SQL 문 안에서도 부를 수 있어요. ③ 패키지는 관련된 프로시저·함수·변수를 묶은 모듈이에요 — 명세(SPEC, 공개 인터페이스)와 본문(BODY, 구현)을 나눠 선언해요. 명세만 바뀌지 않으면 본문을 고쳐도 이를 쓰는 다른 코드가 무효화되지 않아 유지보수에 좋아요. ④ 트리거는 특정 사건(INSERT/UPDATE/DELETE)이 일어날 때 자동으로 도는 코드예요 — `BEFORE`/`AFTER`, 행 단위(`FOR EACH ROW`)에서 `:NEW`/`:OLD`로 바뀌는 값을 다뤄요. 저장 프로그램은 컴파일해서 반영하고, 오류가 나면 `ALL_ERRORS`(소유자 포함)로 위치를 확인해요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "-- ① 프로시저\n" +
                    "CREATE OR REPLACE PROCEDURE p_touch_order(p_id IN NUMBER) IS\n" +
                    "BEGIN\n" +
                    "  UPDATE ot_orders SET memo = memo || '*' WHERE order_id = p_id;\n" +
                    "END;\n" +
                    "/\n" +
                    "\n" +
                    "-- ② 함수(SQL 안에서도 호출 가능)\n" +
                    "CREATE OR REPLACE FUNCTION f_order_amt(p_id IN NUMBER) RETURN NUMBER IS\n" +
                    "  v_amt ot_orders.amount%TYPE;\n" +
                    "BEGIN\n" +
                    "  SELECT amount INTO v_amt FROM ot_orders WHERE order_id = p_id;\n" +
                    "  RETURN v_amt;\n" +
                    "END;\n" +
                    "/\n" +
                    "\n" +
                    "-- ③ 패키지: 명세(SPEC) + 본문(BODY)\n" +
                    "CREATE OR REPLACE PACKAGE pkg_order IS\n" +
                    "  FUNCTION amt(p_id NUMBER) RETURN NUMBER;\n" +
                    "END pkg_order;\n" +
                    "/\n" +
                    "CREATE OR REPLACE PACKAGE BODY pkg_order IS\n" +
                    "  FUNCTION amt(p_id NUMBER) RETURN NUMBER IS\n" +
                    "    v NUMBER;\n" +
                    "  BEGIN\n" +
                    "    SELECT amount INTO v FROM ot_orders WHERE order_id = p_id;\n" +
                    "    RETURN v;\n" +
                    "  END;\n" +
                    "END pkg_order;\n" +
                    "/\n" +
                    "\n" +
                    "-- ④ 트리거: 사건에 자동 반응\n" +
                    "CREATE OR REPLACE TRIGGER trg_ord_bi\n" +
                    "BEFORE INSERT ON ot_orders FOR EACH ROW\n" +
                    "BEGIN\n" +
                    "  IF :NEW.status IS NULL THEN :NEW.status := 'A'; END IF;\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlBulk", S11Key, S11, "Help_Topic_PlsqlBulk_Title", "8강. 벌크 처리 — BULK COLLECT·FORALL", "Help_Topic_PlsqlBulk_Body",
            "PL/SQL 엔진과 SQL 엔진은 서로 다른 방으로 나뉘어 있어요. 커서로 한 행씩 처리하면 그 방 사이를 행 수만큼 오가야 해서(컨텍스트 전환) 대량 처리에서 아주 느려져요. 이 왕복을 한 번으로 줄이는 게 벌크 처리예요. ① `BULK COLLECT INTO 컬렉션`은 여러 행을 한 번에 컬렉션(배열)으로 담아 와요 — FETCH를 반복하지 않아요. 아주 많은 행이면 `LIMIT`을 붙여 몇 천 건씩 나눠 담아 메모리를 지켜요. ② `FORALL i IN ... 컬렉션(i)`은 컬렉션에 든 값들로 DML을 한 번의 컨텍스트 전환으로 일괄 실행해요(반복문이 아니라 한 번의 벌크 바인드예요). 아래 before/after를 비교하면, 행마다 UPDATE 하던 걸 BULK COLLECT + FORALL로 바꿨을 때 컨텍스트 전환이 크게 줄어 성능이 확 올라가는 걸 볼 수 있어요. 다만 컬렉션이 메모리를 쓰니 무한정 담지 말고 규모를 가늠해 나눠 처리하세요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapBefore, CapBeforeF,
                    "-- 행마다 왕복(컨텍스트 전환) — 대량에서 느림\n" +
                    "DECLARE\n" +
                    "  CURSOR c IS SELECT order_id FROM ot_orders WHERE status = 'A';\n" +
                    "  v_id ot_orders.order_id%TYPE;\n" +
                    "BEGIN\n" +
                    "  OPEN c;\n" +
                    "  LOOP\n" +
                    "    FETCH c INTO v_id;\n" +
                    "    EXIT WHEN c%NOTFOUND;\n" +
                    "    UPDATE ot_orders SET memo = memo || '#' WHERE order_id = v_id;\n" +
                    "  END LOOP;\n" +
                    "  CLOSE c;\n" +
                    "  COMMIT;\n" +
                    "END;\n" +
                    "/"),
                new(CapAfter, CapAfterF,
                    "-- BULK COLLECT + FORALL: 왕복을 한 번으로\n" +
                    "DECLARE\n" +
                    "  TYPE t_ids IS TABLE OF ot_orders.order_id%TYPE;\n" +
                    "  v_ids t_ids;\n" +
                    "BEGIN\n" +
                    "  SELECT order_id BULK COLLECT INTO v_ids\n" +
                    "    FROM ot_orders WHERE status = 'A';\n" +
                    "\n" +
                    "  FORALL i IN 1 .. v_ids.COUNT\n" +
                    "    UPDATE ot_orders SET memo = memo || '#'\n" +
                    "     WHERE order_id = v_ids(i);\n" +
                    "  COMMIT;\n" +
                    "END;\n" +
                    "/"),
            }),

        new("PlsqlDynamic", S11Key, S11, "Help_Topic_PlsqlDynamic_Title", "9강. 동적 SQL·컬렉션", "Help_Topic_PlsqlDynamic_Body",
            "테이블 이름이나 조건을 실행 시점에 정해야 할 때, 문자열로 SQL을 만들어 실행하는 게 동적 SQL이에요. `EXECUTE IMMEDIATE '문자열'`로 실행하고, 결과 한 행은 `INTO`로, 여러 행은 `BULK COLLECT INTO`로 받아요. 여기서 가장 중요한 원칙은 값은 반드시 `USING`으로 바인드하라는 거예요 — 문자열에 값을 이어 붙이면 SQL 인젝션이 열리고, 매번 다른 문장이라 하드파싱으로 성능도 나빠져요(바인드하면 커서를 재사용해요). 문제는 값과 달리 식별자(테이블·컬럼 이름)는 바인드할 수 없다는 거예요 — 이땐 이름을 그대로 이어 붙일 수밖에 없는데, 반드시 `DBMS_ASSERT.SIMPLE_SQL_NAME` 같은 검증을 거쳐 이상한 이름이 끼어들지 못하게 막아요. 컬렉션은 여러 값을 담는 배열형 자료구조로, `TYPE ... IS TABLE OF ...`로 정의하고 `.COUNT`·`.FIRST`·`.LAST`·`.EXTEND` 같은 메서드로 다뤄요 — 벌크 처리(8강)와 짝으로 자주 써요.",
            Array.Empty<string>(), new HelpCodeBlock[]
            {
                new(CapExample, CapExampleF,
                    "DECLARE\n" +
                    "  v_tab  VARCHAR2(30) := 'OT_ORDERS';\n" +
                    "  v_cnt  NUMBER;\n" +
                    "  TYPE t_amts IS TABLE OF ot_orders.amount%TYPE;  -- 컬렉션 타입\n" +
                    "  v_amts t_amts;\n" +
                    "BEGIN\n" +
                    "  -- 값은 USING 으로 바인드(문자열 연결 금지 — 인젝션/하드파싱)\n" +
                    "  EXECUTE IMMEDIATE\n" +
                    "    'SELECT COUNT(*) FROM ot_orders WHERE status = :s'\n" +
                    "    INTO v_cnt USING 'A';\n" +
                    "  DBMS_OUTPUT.PUT_LINE('A 상태 건수=' || v_cnt);\n" +
                    "\n" +
                    "  -- 식별자는 바인드 불가 → 반드시 검증 후 연결\n" +
                    "  EXECUTE IMMEDIATE\n" +
                    "    'SELECT amount FROM ' || DBMS_ASSERT.SIMPLE_SQL_NAME(v_tab)\n" +
                    "    || ' WHERE ROWNUM <= 5'\n" +
                    "    BULK COLLECT INTO v_amts;\n" +
                    "  DBMS_OUTPUT.PUT_LINE('가져온 금액 수=' || v_amts.COUNT);\n" +
                    "END;\n" +
                    "/"),
            }),
    }.AsReadOnly();
}

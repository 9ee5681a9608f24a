using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.CodeGen;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Core.Security;
using MelraFen.Core.SqlAnalysis;
using MelraFen.UI.Themes;
using ColumnInfo = MelraFen.Core.Models.ColumnInfo;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// 코드 생성기 패널 — 탭에 임베딩되는 UserControl.
    ///
    /// 테이블 모드에서는 SQL 창을 숨기고 테이블명과 일괄 보기/저장만 보여 준다.
    /// 컬럼 소스는 하나 — TableColumnService(ALL_TAB_COLUMNS 조회).
    /// 각 생성기의 본체는 Core 에 있다 — 이 패널은 입력을 모아 넘기고 결과를 펼쳐 줄 뿐이다.
    /// </summary>
    public partial class CodeGenPanel : UserControl
    {
        // 패널은 IOracleSession 을 소유하지 않는다 — 매번 창의 현재 세션을 읽는다.
        private readonly Func<IOracleSession?> _sessionGetter;
        private IOracleSession? Session => _sessionGetter();

        /// <summary>DB에서 조회한 컬럼들 (DB Load 후 채워짐).</summary>
        public List<ColumnInfo>? Columns { get; set; }

        public event EventHandler? CloseRequested;

        private bool _isSqlMode;

        /// <summary>
        /// 테이블 모드 컬럼이 어느 스키마의 것인지.
        /// 개체 목록에서 명시적으로 연 경우에만 붙는다.
        /// null 이면 세션의 현재 스키마.
        /// </summary>
        private string? _tableOwner;

        /// <summary>DB Load 시 로드한 코멘트(라벨).</summary>
        private ColumnCommentSet? _lastCommentSet;

        public CodeGenPanel(Func<IOracleSession?> sessionGetter)
        {
            _sessionGetter = sessionGetter ?? throw new ArgumentNullException(nameof(sessionGetter));
            InitializeComponent();
            // 사람이 테이블명을 고치면 명시 스키마와 로드한 컬럼은 더 이상 맞지 않는다 — 프로그램이 채운 값은 예외.
            TxtTable.TextChanged += (_, _) =>
            {
                if (!_settingTableProgrammatically)
                {
                    _tableOwner = null;
                    Columns = null;
                    _lastCommentSet = null;
                }
            };
        }

        /// <summary>
        /// 개체 목록에서 코드 생성을 열 때의 진입점.
        /// 스키마가 없으면 붙이지 않는다(현재 스키마로 해소).
        /// </summary>
        public void SetTargetTable(string? name, string? owner)
        {
            _settingTableProgrammatically = true;
            try
            {
                TxtTable.Text = name ?? string.Empty;
                _tableOwner = string.IsNullOrWhiteSpace(owner) ? null : owner;
                // 다른 테이블로 바뀌면 로드한 컬럼도 그 테이블 것이 아니다.
                Columns = null;
                _lastCommentSet = null;
            }
            finally { _settingTableProgrammatically = false; }
        }

        // 프로그램적 표 설정 중에는 사람 입력과 구별한다
        private bool _settingTableProgrammatically;

        /// <summary>대상 테이블의 스키마와 이름을 결정한다 — 생성·Load 공통 경로.</summary>
        private (string? Owner, string TableName) ResolveTarget()
        {
            var (owner, tableName) = ObjectBrowserRepository.SplitQualified(TxtTable.Text.Trim(), _tableOwner);

            SqlIdentifierGuard.Validate(tableName);
            if (owner is not null) SqlIdentifierGuard.Validate(owner);

            return (owner, tableName);
        }

        /// <summary>표시용 스키마.테이블 (스키마 없으면 세션 스키마 밑의 표).</summary>
        private static string Display(string? owner, string tableName)
            => owner is null ? tableName : owner + "." + tableName;

        private void CamelCase_Changed(object sender, RoutedEventArgs e)
        {
            // InitializeComponent 가 속성 변경마다 이 핸들러를 부르는데, 이름 붙은 요소가
            // 만들어지기(ColumnCasePanel 초기화) 전에 불러 NullReferenceException 을 냈다.
            if (ColumnCasePanel is null) return;
            ColumnCasePanel.Visibility = ChkCamelCase.IsChecked == true
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            _isSqlMode = RbSqlMode?.IsChecked == true;
            if (SqlInputPanel is null) return;   // InitializeComponent 중 호출 방지
            SqlInputPanel.Visibility = _isSqlMode ? Visibility.Visible : Visibility.Collapsed;
            if (LblSequence is not null) LblSequence.Visibility = _isSqlMode ? Visibility.Collapsed : Visibility.Visible;
            if (TxtSequence is not null) TxtSequence.Visibility = _isSqlMode ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── DB 로드 ───────────────────────────────────────────────────────────

        private async void DbLoad_Click(object sender, RoutedEventArgs e)
        {
            if (Session is null)
            {
                SetStatus(L.T("Win_CodeGen_NotConnected", "Oracle에 연결되어 있지 않습니다."), isError: true);
                return;
            }

            var tableName = TxtTable.Text.Trim();
            if (string.IsNullOrWhiteSpace(tableName))
            {
                SetStatus(L.T("Win_CodeGen_NeedTable", "테이블명을 입력하세요."), isError: true);
                return;
            }

            SetStatus(L.T("Win_CodeGen_LoadingColumns", "DB에서 컬럼 조회 중..."));
            BtnDbLoad.IsEnabled = false;
            try
            {
                // 테이블명칸에 SELECT 를 붙여넣고 [Load] → SQL 분석으로 컬럼 파악
                if (LooksLikeQuery(tableName))
                {
                    await LoadColumnsFromSqlAsync(tableName);
                    return;
                }

                var (owner, table) = ResolveTarget();
                var shown = Display(owner, table);
                var fetched = await new TableColumnService(Session)
                    .GetColumnsForTablesAsync(new List<string> { table }, owner);
                if (!fetched.TryGetValue(table, out var sqlCols) || sqlCols.Count == 0)
                {
                    SetStatus(L.F("Win_CodeGen_NoColumns", "{0} — 컬럼을 찾을 수 없습니다.", shown), isError: true);
                    return;
                }

                var outcome = await new ObjectBrowserRepository(Session).GetColumnCommentsOutcomeAsync(table, owner);
                _lastCommentSet = ToColumnCommentSet(outcome);
                Columns = ToModelColumns(sqlCols, _lastCommentSet);
                SetStatus(L.F("Win_CodeGen_ColumnsLoaded", "✓ {0} — {1}개 컬럼 로드 완료", shown, Columns.Count)
                          + CommentStatusSuffix(_lastCommentSet, Columns.Count));
            }
            catch (Exception ex)
            {
                SetStatus(L.F("Win_CodeGen_QueryFailed", "조회 실패: {0}", ex.Message), isError: true);
            }
            finally
            {
                BtnDbLoad.IsEnabled = true;
            }
        }

        /// <summary>
        /// 테이블명칸 쿼리: 결과셋 컬럼 추출 → 적용.
        /// </summary>
        private async Task LoadColumnsFromSqlAsync(string sql)
        {
            var cols = await new SqlBasedCodeGenService(Session).ResolveResultColumnsAsync(sql);
            _lastCommentSet = ColumnCommentSet.Empty(ColumnCommentState.SqlModeNoBaseTable);
            Columns = ToModelColumnsFromSql(cols, _lastCommentSet);
            var cls = ExtractClassNameFromSql(sql);
            SetStatus(L.F("Win_CodeGen_ColumnsLoaded", "✓ {0} — {1}개 컬럼 로드 완료", cls, Columns.Count)
                      + CommentStatusSuffix(_lastCommentSet, Columns.Count));
        }

        // ── 초기화 ────────────────────────────────────────────────────────────

        public void InitSqlMode(string? sql)
        {
            RbSqlMode.IsChecked = true;
            if (string.IsNullOrWhiteSpace(sql)) return;
            TxtSql.Text = sql;
            // SQL 모드에서 SQL을 받으면 클래스명을 자동 추출해 테이블명 칸에도 채워둠
            var cls = ExtractClassNameFromSql(sql);
            if (!string.IsNullOrEmpty(cls) && string.IsNullOrWhiteSpace(TxtTable.Text))
                TxtTable.Text = cls;
        }

        /// <summary>SQL에서 'FROM ..' 의 마지막 세그먼트를 추출해 PascalCase 클래스명으로 반환.</summary>
        private static string ExtractClassNameFromSql(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return "QueryResult";
            var match = Regex.Match(sql, @"\bFROM\b\s+(?:\w+\.)?(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success) return "QueryResult";
            return OracleTypeMapper.ToPascalCase(match.Groups[1].Value);
        }

        /// <summary>테이블명칸이 쿼리인지 — 분류는 스테이트먼트 분류기에 맡긴다.</summary>
        private static bool LooksLikeQuery(string? text)
            => !string.IsNullOrWhiteSpace(text)
                && StatementKindClassifier.Classify(text!) == StatementKind.Read;

        // ── 코드 생성 ─────────────────────────────────────────────────────────

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            var tableName = TxtTable.Text.Trim();
            var sql       = _isSqlMode ? (TxtSql?.Text?.Trim() ?? string.Empty) : (LooksLikeQuery(tableName) ? tableName : null);

            // 테이블명칸에 SQL 을 붙여넣고 [Generate] 한 경우 — Load 와 같은 분류기 경로로 추출한다.
            string className;
            if (sql != null && (string.IsNullOrWhiteSpace(tableName) || LooksLikeQuery(tableName)))
            {
                className = ExtractClassNameFromSql(sql);
                TxtTable.Text = className;
            }
            else
            {
                className = tableName;
            }

            if (string.IsNullOrWhiteSpace(className))
            {
                SetStatus(L.T("Win_CodeGen_NeedTableOrClass", "테이블명 또는 클래스명을 입력하세요."), isError: true);
                return;
            }

            var package    = TxtPackage.Text.Trim();
            bool lombok    = ChkLombok.IsChecked  == true;
            bool builder   = ChkBuilder.IsChecked == true;
            bool jpa       = ChkJpa.IsChecked     == true;
            bool useCamel  = ChkCamelCase.IsChecked == true;
            bool useUpper  = !useCamel && RbUpperCase?.IsChecked == true;
            var sequence   = TxtSequence?.Text.Trim();

            var opts = new JavaVoOptions
            {
                PackageName = package,
                UseLombok   = lombok,
                UseBuilder  = builder,
                UseJpa      = jpa,
                UseCamelCase = useCamel,
            };

            SetStatus(L.T("Win_CodeGen_Generating", "코드 생성 중..."));
            try
            {
                if (sql != null)
                    await GenerateFromSqlAsync(sql, className, package, opts, useCamel, useUpper);
                else
                {
                    var (owner, table) = ResolveTarget();
                    await GenerateFromTableAsync(table, owner, package, opts, sequence, useCamel, useUpper);
                }
            }
            catch (Exception ex)
            {
                SetStatus(L.F("Win_CodeGen_GenerateError", "생성 오류: {0}", ex.Message), isError: true);
            }
        }

        private async Task GenerateFromTableAsync(string tableName, string? owner, string? package,
                                                   JavaVoOptions voOpts, string? sequence, bool useCamelCase,
                                                   bool useUpperCase)
        {
            List<ColumnInfo> cols;
            ColumnCommentSet comments;
            if (Columns is not null)
            {
                cols = Columns;
                comments = _lastCommentSet ?? ColumnCommentSet.Empty(ColumnCommentState.NotQueried);
            }
            else
            {
                // 표 모드는 쿼리작성기(SQL 분석)와 같은 조회를 쓴다.
                (cols, comments) = await TryLoadColumnsAsync(tableName, owner);
                if (comments.State == ColumnCommentState.ColumnQueryFailed) return;
            }

            var voGen    = new JavaVoGenerator();
            var mybatis  = new MyBatisGenerator();
            TxtJavaVo.Text  = voGen.Generate(tableName, cols, voOpts);
            TxtKotlin.Text  = voGen.GenerateKotlin(tableName, cols, voOpts);
            // 표 모드는 한 표 = 한 결과형이라 식별자가 있으면 기본 CDATA
            TxtMyBatis.Text = mybatis.GenerateResultMap(
                tableName, cols, package, null,
                string.IsNullOrWhiteSpace(sequence) ? null : sequence,
                CdataStyle.Span);
            TxtMapper.Text  = mybatis.GenerateMapperInterface(tableName, cols, package, null);
            TxtIBatis.Text  = mybatis.GenerateIBatisResultMap(
                tableName, cols, package, null,
                string.IsNullOrWhiteSpace(sequence) ? null : sequence);
            TxtMiPlatform.Text = GridArtifactGenerators.BuildMiPlatformXml(tableName, cols, useCamelCase, useUpperCase);
            TxtNexacro.Text    = GridArtifactGenerators.BuildNexacroXml(tableName, cols, useCamelCase, useUpperCase);
            TxtXBuilder.Text   = GridArtifactGenerators.BuildXBuilderXml(tableName, cols, useCamelCase, useUpperCase);
            TxtJson.Text       = GridArtifactGenerators.BuildJsonSample(tableName, cols, useCamelCase, useUpperCase);
            TxtWebSquare.Text  = GridArtifactGenerators.BuildWebSquareXml(tableName, cols, useCamelCase, useUpperCase);
            TxtXml.Text        = GridArtifactGenerators.BuildXmlSample(tableName, cols, useCamelCase, useUpperCase);
            TxtAuiGrid.Text    = GridArtifactGenerators.BuildAuiGridJs(tableName, cols, useCamelCase, useUpperCase);
            TxtOpenGrid.Text   = BuildOpenGridJs(tableName, cols, useCamelCase, useUpperCase);

            SetStatus(L.F("Win_CodeGen_Generated", "✓ [{0}] — {1}개 컬럼 코드 생성 완료", Display(owner, tableName), cols.Count)
                      + CommentStatusSuffix(comments, cols.Count));
        }

        private async Task GenerateFromSqlAsync(string sql, string className, string? package,
                                                JavaVoOptions voOpts, bool useCamelCase, bool useUpperCase)
        {
            sql = sql?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sql))
            {
                SetStatus(L.T("Win_CodeGen_NeedSql", "SQL을 입력하세요."), isError: true);
                return;
            }

            var style = CodeGenStyle.None;
            if (voOpts.UseLombok)  style |= CodeGenStyle.Lombok;
            if (voOpts.UseBuilder) style |= CodeGenStyle.Builder;
            if (voOpts.UseJpa)     style |= CodeGenStyle.Jpa;

            // 1순위: 결과열 순서(ordinal) ↔ Describe 코멘트 정렬.
            // 불가·실패 시 단일 기준표 코멘트 조회로 폴백 — 생성은 계속한다.
            SqlCommentResolution? ordinalResolution = null;
            if (Session is not null)
            {
                try
                {
                    var resolution = await new SqlColumnCommentResolver(Session).ResolveAsync(sql, Session.Info.UserId);
                    if (resolution.HasAnyOrdinals)
                        ordinalResolution = resolution;
                }
                catch (OperationCanceledException) { throw; }
                catch { ordinalResolution = null; }
            }

            var (sqlComments, sqlCommentSet) = await TryLoadSqlModeCommentsAsync(sql);
            var result = await new SqlBasedCodeGenService(Session)
                .GenerateAsync(sql, className, package, style, CdataStyle.Span,
                               sqlComments, ordinalResolution?.CommentByOrdinal);

            TxtJavaVo.Text     = result.JavaVo;
            TxtKotlin.Text     = result.KotlinDto;
            TxtMyBatis.Text    = result.MyBatisXml;
            TxtMapper.Text     = result.MapperInterface;
            TxtIBatis.Text     = result.IBatisXml;

            var cols = ToModelColumnsFromSql(result.Columns, sqlCommentSet);
            TxtMiPlatform.Text = GridArtifactGenerators.BuildMiPlatformXml(className, cols, useCamelCase, useUpperCase);
            TxtNexacro.Text    = GridArtifactGenerators.BuildNexacroXml(className, cols, useCamelCase, useUpperCase);
            TxtXBuilder.Text   = GridArtifactGenerators.BuildXBuilderXml(className, cols, useCamelCase, useUpperCase);
            TxtJson.Text       = GridArtifactGenerators.BuildJsonSample(className, cols, useCamelCase, useUpperCase);
            TxtWebSquare.Text  = GridArtifactGenerators.BuildWebSquareXml(className, cols, useCamelCase, useUpperCase);
            TxtXml.Text        = GridArtifactGenerators.BuildXmlSample(className, cols, useCamelCase, useUpperCase);
            TxtAuiGrid.Text    = GridArtifactGenerators.BuildAuiGridJs(className, cols, useCamelCase, useUpperCase);
            TxtOpenGrid.Text   = BuildOpenGridJs(className, cols, useCamelCase, useUpperCase);

            var source = Session != null
                ? L.T("Win_CodeGen_TypeSourceOracle", "Oracle 실제 타입")
                : L.T("Win_CodeGen_TypeSourceHeuristic", "패턴 휴리스틱");
            string commentSuffix;
            if (ordinalResolution != null && ordinalResolution.CommentByOrdinal.Count == result.Columns.Count)
                commentSuffix = CommentStatusSuffix(ordinalResolution, result.Columns.Count);
            else
            {
                commentSuffix = CommentStatusSuffix(sqlCommentSet, result.Columns.Count);
                if (sqlCommentSet.State == ColumnCommentState.Available)
                    commentSuffix += " " + L.T("Win_CodeGen_CommentsSingleTablePath", "· (단일 표 경로)");
            }

            // XML 이 못 받는 제어문자가 있었으면 산출물이 원본과 글자가 다르다는 것을 알린다
            var scrub = result.RemovedIllegalXmlChars > 0
                ? " " + L.F("Win_CodeGen_ScrubbedChars", "· ⚠ XML 이 못 받는 제어문자 {0}자를 뺐어요 — 산출물이 원본과 글자가 달라요", result.RemovedIllegalXmlChars)
                : string.Empty;

            SetStatus(L.F("Win_CodeGen_GeneratedFromSql", "✓ SQL 기반 [{0}] — {1}개 컬럼 ({2}) 완료", className, result.Columns.Count, source)
                      + commentSuffix + scrub);
        }

        private async Task<(IReadOnlyDictionary<string, string>? Comments, ColumnCommentSet CommentSet)>
            TryLoadSqlModeCommentsAsync(string sql)
        {
            // 미연결·기준표 모호·조회 실패 — 세 종류의 없음을 하나의 "없음"으로 합치지 않는다.
            if (Session is null)
                return (null, ColumnCommentSet.Empty(ColumnCommentState.NotConnected));

            var single = ExtractSingleBaseTable(sql);
            if (single is null)
                return (null, ColumnCommentSet.Empty(ColumnCommentState.SqlModeNoBaseTable));

            try
            {
                var (owner, tableName) = single.Value;
                SqlIdentifierGuard.Validate(tableName);
                if (owner is not null) SqlIdentifierGuard.Validate(owner);

                var outcome = await new ObjectBrowserRepository(Session!).GetColumnCommentsOutcomeAsync(tableName, owner);
                var set = ToColumnCommentSet(outcome);
                return (outcome.TryGetValue(out var map) ? map : null, set);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return (null, ColumnCommentSet.Empty(ColumnCommentState.QueryFailed, DbFailureKind.Unknown, ex.Message));
            }
        }

        /// <summary>
        /// FROM 이 정확히 하나이고 JOIN 이 없는 SQL 에서 기준 테이블을 뽑는다.
        /// 그 외(조인·서브쿼리·다중 FROM)는 null — 어느 표의 코멘트인지 모호하면 붙이지 않는다.
        /// </summary>
        private static (string? Owner, string TableName)? ExtractSingleBaseTable(string? sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return null;
            if (Regex.IsMatch(sql!, @"\bJOIN\b", RegexOptions.IgnoreCase)) return null;

            var fromCount = Regex.Matches(sql!, @"\bFROM\b", RegexOptions.IgnoreCase).Count;
            if (fromCount != 1) return null;

            var m = Regex.Match(sql!, @"\bFROM\s+([A-Za-z_$#][\w$#]*(?:\s*\.\s*[A-Za-z_$#][\w$#]*)?)", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            var raw = m.Groups[1].Value.Replace(" ", "");
            if (raw.Contains(',')) return null; // 명시적 FROM A, B 는 단일 표가 아니다

            return ObjectBrowserRepository.SplitQualified(raw, null);
        }

        /// <summary>
        /// 컬럼과 코멘트를 함께 가져온다.
        /// 조회 예외 시 상태줄에 원문을 알리고 샘플 컬럼(ColumnQueryFailed)을 돌려준다.
        /// 미연결이거나 컬럼이 없으면 샘플 컬럼(NoSession)을 돌려준다.
        /// </summary>
        private async Task<(List<ColumnInfo> Columns, ColumnCommentSet Comments)> TryLoadColumnsAsync(string tableName, string? owner)
        {
            if (Session is not null)
            {
                try
                {
                    // SQL 분석과 같은 조회(ALL_TAB_COLUMNS) — 생성기 입력이 제3의 방식이 되지 않게.
                    var fetched = await new TableColumnService(Session)
                        .GetColumnsForTablesAsync(new List<string> { tableName.ToUpper() }, owner);
                    if (fetched.TryGetValue(tableName.ToUpper(), out var cols) && cols.Count > 0)
                    {
                        var comments = ToColumnCommentSet(await new ObjectBrowserRepository(Session)
                            .GetColumnCommentsOutcomeAsync(tableName, owner));
                        return (ToModelColumns(cols, comments), comments);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // 실패 원문을 조용히 버리면 "테이블이 없다"와 같은 얼굴이 되어 진단할 길이 없다.
                    SetStatus(L.F("Win_CodeGen_ColumnLoadFailedFallback", "컬럼 조회 실패 — 샘플 컬럼으로 미리보기 생성 (원문: {0})", ex.Message), isError: true);
                    return (SampleColumns(tableName), ColumnCommentSet.Empty(ColumnCommentState.ColumnQueryFailed, default, ex.Message));
                }
            }
            SetStatus(L.T("Win_CodeGen_SampleColumns", "Oracle 미연결 — 샘플 컬럼으로 미리보기 생성 (컬럼 코멘트 없음)"));
            return (SampleColumns(tableName), ColumnCommentSet.Empty(ColumnCommentState.NotConnected));
        }

        private static List<ColumnInfo> SampleColumns(string tableName) => new()
        {
            new ColumnInfo { ColumnId=1, ColumnName=$"{tableName.ToUpper()}_ID", DataType="NUMBER",   DataPrecision=18, Nullable=false },
            new ColumnInfo { ColumnId=2, ColumnName="NAME",                       DataType="VARCHAR2", DataLength=200,   Nullable=false },
            new ColumnInfo { ColumnId=3, ColumnName="CREATED_AT",                 DataType="DATE",                        Nullable=true  },
            new ColumnInfo { ColumnId=4, ColumnName="AMOUNT",                     DataType="NUMBER",   DataPrecision=18, DataScale=2, Nullable=true },
            new ColumnInfo { ColumnId=5, ColumnName="STATUS",                     DataType="VARCHAR2", DataLength=10,    Nullable=true  },
        };

        /// <summary>
        /// 조회 결과를 구별해서 보존한다 — 실패, 빈 사전, 코멘트 있음이 서로 다른 상태가 된다.
        /// </summary>
        private static ColumnCommentSet ToColumnCommentSet(QueryOutcome<IReadOnlyDictionary<string, string>> outcome)
        {
            if (!outcome.TryGetValue(out var comments))
            {
                var failure = outcome.Failure;
                return ColumnCommentSet.Empty(ColumnCommentState.QueryFailed, failure.Kind, failure.Message);
            }
            return comments.Count == 0
                ? ColumnCommentSet.Empty(ColumnCommentState.DictionaryEmpty)
                : ColumnCommentSet.Available(comments);
        }

        /// <summary>
        /// "보였는데 비어 있는지"를 사용자가 알 수 있도록 상태줄에 건수/이유를 붙인다.
        /// 권한 실패도 구분해서 말하므로 "사전에 코멘트가 없음"과 같은 문장이 되지 않는다.
        /// </summary>
        private static string CommentStatusSuffix(ColumnCommentSet comments, int totalColumns)
            => comments.State switch
            {
                ColumnCommentState.Available            => " " + L.F("Win_CodeGen_CommentsLoaded", "· 코멘트 {0}/{1}", comments.CommentedCount, totalColumns),
                ColumnCommentState.DictionaryEmpty       => " " + L.T("Win_CodeGen_CommentsEmptyDict", "· ⚠ 컬럼 코멘트를 한 건도 못 읽었어요 — 컬럼명으로 대체했어요"),
                ColumnCommentState.NotConnected             => " " + L.T("Win_CodeGen_CommentsNoSession", "· 미연결이라 컬럼 코멘트는 붙이지 않았어요"),
                ColumnCommentState.SqlModeNoBaseTable     => " " + L.T("Win_CodeGen_CommentsSqlMode", "· SQL 모드는 컬럼 코멘트를 붙이지 않아요 (결과 컬럼의 원본 테이블을 알 수 없어요)"),
                ColumnCommentState.QueryFailed           => " " + (comments.FailureKind switch
                {
                    DbFailureKind.NotPermitted => L.F("Win_CodeGen_CommentsNotPermitted", "· ⚠ 권한이 없어 컬럼 코멘트를 못 읽었어요 — 컬럼명으로 대체했어요 ({0})", comments.Detail ?? ""),
                    DbFailureKind.Defect    => L.F("Win_CodeGen_CommentsSqlError", "· ⚠ 코멘트 조회 SQL 이 실패했어요 (프로그램 문제) — 컬럼명으로 대체했어요 ({0})", comments.Detail ?? ""),
                    _                        => L.F("Win_CodeGen_CommentsUnknownError", "· ⚠ 코멘트를 못 읽었어요 (원인 불명) — 컬럼명으로 대체했어요 ({0})", comments.Detail ?? ""),
                }),
                ColumnCommentState.ColumnQueryFailed     => " " + L.F("Win_CodeGen_CommentsColumnQueryFailed", "· ⚠ 컬럼 조회 자체가 실패했어요 — 샘플 컬럼입니다 ({0})", comments.Detail ?? ""),
                ColumnCommentState.NotQueried            => " " + L.T("Win_CodeGen_CommentsNotQueried", "· 코멘트를 조회하지 않았어요"),
                _                                        => "",
            };

        /// <summary>SQL 모드 전용 상태 접미사 — 결과열 순서 기반 코멘트 해소의 결과를 알린다.</summary>
        private static string CommentStatusSuffix(SqlCommentResolution resolution, int totalColumns)
        {
            // 해소된 칸 수와 실제 컬럼 수가 다르면 코멘트를 붙이지 않았음을 알린다
            if (resolution.CommentByOrdinal.Count != totalColumns)
                return " " + L.F("Win_CodeGen_CommentsOrdinalMismatch", "· ⚠ 결과 컬럼 수가 서로 달라 코멘트를 붙이지 않았어요 ({0} vs {1})", resolution.CommentByOrdinal.Count, totalColumns);

            var mainSuffix = resolution.State switch
            {
                ColumnCommentState.Available              => " " + L.F("Win_CodeGen_CommentsLoaded", "· 코멘트 {0}/{1}", resolution.Resolved, totalColumns),
                ColumnCommentState.PartiallyResolved          => " " + L.F("Win_CodeGen_CommentsPartial", "· 코멘트 {0}/{1} · ⚠ {2}칸은 수식·집계라 원본 컬럼을 알 수 없어 컬럼명으로 뒀어요", resolution.Resolved, totalColumns, resolution.NoOriginCount),
                ColumnCommentState.AmbiguousOwner         => " " + L.T("Win_CodeGen_CommentsAmbiguousOwner", "· ⚠ 같은 이름의 표가 여러 스키마에 있어 어느 것인지 못 정했어요 — 코멘트를 붙이지 않았어요"),
                ColumnCommentState.DescribeUnsupported    => " " + L.T("Win_CodeGen_CommentsDescribeUnsupported", "· 이 접속은 결과 컬럼의 원본을 알려주지 않아요 — 단일 표 SQL 만 코멘트가 붙어요"),
                _                                         => " " + L.F("Win_CodeGen_CommentsLoaded", "· 코멘트 {0}/{1}", resolution.Resolved, totalColumns),
            };

            if (resolution.HasSetOperator)
                mainSuffix += " " + L.T("Win_CodeGen_CommentsSetOperator", "· ⚠ UNION/MINUS 라 첫 번째 SELECT 기준 코멘트예요");

            if (!string.IsNullOrEmpty(resolution.Detail))
                mainSuffix += " " + L.F("Win_CodeGen_CommentsQueryFailureDetail", "· ⚠ {0}", resolution.Detail);

            return mainSuffix;
        }

        /// <summary>SQL 모드: SqlColumnInfo 리스트 → ColumnInfo 리스트 변환.
        /// 코멘트가 있으면 그것이 곧 표시명이다.</summary>
        private static List<ColumnInfo> ToModelColumnsFromSql(List<SqlBasedCodeGenService.SqlColumnInfo> src, ColumnCommentSet comments)
        {
            var result = new List<ColumnInfo>();
            int id = 1;
            foreach (var col in src)
            {
                var (dataType, length, precision, scale) = JavaTypeToOracle(col.JavaType);
                result.Add(new ColumnInfo
                {
                    ColumnId   = id++,
                    // 이름 원형은 별칭이 유일하다
                    ColumnName = col.Alias,
                    DataType   = dataType,
                    DataLength = length,
                    DataPrecision = precision,
                    DataScale     = scale,
                    Nullable      = true,
                    Comment       = !string.IsNullOrEmpty(col.Comment) ? col.Comment : comments.RawLabel(col.Alias),
                });
            }
            return result;
        }

        /// <summary>Java 타입 → 가상 Oracle 타입 변환</summary>
        private static (string, int?, int?, int?) JavaTypeToOracle(string javaType) => javaType switch
        {
            "Long" or "long" or "Integer" or "int" => ("NUMBER", null, 18, 0),
            "BigDecimal"                           => ("NUMBER", null, 18, 2),
            "Double" or "Float"                    => ("NUMBER", null, 15, 5),
            "Date" or "LocalDate" or "Timestamp" or "LocalDateTime"
                                                   => ("DATE",   null, null, null),
            "byte[]"                               => ("BLOB",   null, null, null),
            _                                      => ("VARCHAR2", 256, null, null),
        };

        /// <summary>SqlAnalysis.ColumnInfo → 생성기용 Models.ColumnInfo 변환.
        /// 코멘트가 있으면 표시명으로 붙인다.</summary>
        private static List<ColumnInfo> ToModelColumns(List<MelraFen.Core.SqlAnalysis.ColumnInfo> src, ColumnCommentSet comments)
        {
            var result = new List<ColumnInfo>();
            int id = 1;
            foreach (var col in src)
            {
                // "VARCHAR2(100)" 형식의 DataType 을 파싱
                var (dataType, length, precision, scale) = ParseOracleType(col.DataType);
                result.Add(new ColumnInfo
                {
                    ColumnId   = id++,
                    ColumnName = col.Name,
                    DataType   = dataType,
                    DataLength = length,
                    DataPrecision = precision,
                    DataScale     = scale,
                    Nullable   = col.Nullable,
                    Comment    = comments.RawLabel(col.Name),
                });
            }
            return result;
        }

        /// <summary>"VARCHAR2(100)" 또는 "NUMBER(18,2)" 형식을 파싱</summary>
        private static (string DataType, int? Length, int? Precision, int? Scale) ParseOracleType(string formatted)
        {
            // 괄호 없는 타입 (DATE 등)은 그대로
            var dataTypeOnly = Regex.Match(formatted, @"^(\w+)\((\d+)(?:,(\d+))?\)$");
            if (!dataTypeOnly.Success)
                return (formatted, null, null, null);

            var baseType = dataTypeOnly.Groups[1].Value;
            var len      = int.Parse(dataTypeOnly.Groups[2].Value);
            int? scale   = dataTypeOnly.Groups[3].Success ? int.Parse(dataTypeOnly.Groups[3].Value) : null;

            return baseType switch
            {
                "VARCHAR2" or "CHAR" or "NVARCHAR2" or "VARCHAR" => (baseType, len,  null, null),
                "NUMBER"                                          => (baseType, null, len, scale),
                _                                                 => (baseType, len,  null, null),
            };
        }

        // ── 출력 복사/저장 ────────────────────────────────────────────────────

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            var text = GetActiveTabText();
            if (!string.IsNullOrEmpty(text))
            {
                Clipboard.SetText(text);
                SetStatus(L.T("Win_CodeGen_Copied", "클립보드에 복사했습니다."));
            }
        }

        private void SaveFile_Click(object sender, RoutedEventArgs e)
        {
            var text = GetActiveTabText();
            if (string.IsNullOrEmpty(text)) return;

            var (fileName, filterKey, filterDefault) = GetActiveTabFileInfo();

            var dlg = new SaveFileDialog
            {
                Title      = L.T("Win_CodeGen_SaveFileTitle", "파일 저장"),
                Filter     = L.T(filterKey, filterDefault),
                FileName   = BuildFileName(fileName),
            };
            if (dlg.ShowDialog() != true) return;

            File.WriteAllText(dlg.FileName, text, Encoding.UTF8);
            SetStatus(L.F("Win_CodeGen_SavedFile", "저장 완료: {0}", dlg.FileName));
        }

        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            var tableName = TxtTable.Text.Trim();
            if (string.IsNullOrWhiteSpace(tableName)) return;

            var dlg = new OpenFolderDialog { Title = L.T("Win_CodeGen_PickFolder", "저장할 폴더를 선택하세요") };
            if (dlg.ShowDialog() != true) return;

            var dir = dlg.FolderName;

            var className = OracleTypeMapper.ToPascalCase(tableName);
            int saved = 0;
            void Save(string content, string fileName)
            {
                if (string.IsNullOrWhiteSpace(content)) return;
                File.WriteAllText(Path.Combine(dir, fileName), content, Encoding.UTF8);
                saved++;
            }

            Save(TxtJavaVo.Text,    className + "Vo.java");
            Save(TxtKotlin.Text,    className + "Dto.kt");
            Save(TxtMyBatis.Text,   className + "Mapper.xml");
            Save(TxtMapper.Text,    className + "Mapper.java");
            Save(TxtIBatis.Text,    className + "SqlMap.xml");
            Save(TxtMiPlatform.Text,className + "_MiPlatform.xml");
            Save(TxtNexacro.Text,   className + "_Nexacro.xml");
            Save(TxtXBuilder.Text,  className + "_XBuilder.xml");
            Save(TxtJson.Text,      className + ".json");
            Save(TxtWebSquare.Text, className + "_WebSquare.xml");
            Save(TxtXml.Text,       className + ".xml");
            Save(TxtAuiGrid.Text,   className + "_AuiGrid.js");
            Save(TxtOpenGrid.Text,  className + "_OpenGrid.js");

            SetStatus(L.F("Win_CodeGen_SavedAll", "✓ {0}개 파일 저장 완료 → {1}", saved, dir));
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            var handler = CloseRequested;
            if (handler is not null) handler(this, EventArgs.Empty);
            else Window.GetWindow(this)?.Close();
        }

        // ── 탭별 파일 정보 ────────────────────────────────────────────────────

        private string GetActiveTabText()
            => ResultTabs.SelectedIndex switch
            {
                0  => TxtJavaVo.Text,
                1  => TxtKotlin.Text,
                2  => TxtMyBatis.Text,
                3  => TxtMapper.Text,
                4  => TxtIBatis.Text,
                5  => TxtMiPlatform.Text,
                6  => TxtNexacro.Text,
                7  => TxtXBuilder.Text,
                8  => TxtJson.Text,
                9  => TxtWebSquare.Text,
                10 => TxtXml.Text,
                11 => TxtAuiGrid.Text,
                12 => TxtOpenGrid.Text,
                _  => string.Empty,
            };

        private (string FileName, string FilterKey, string FilterDefault) GetActiveTabFileInfo()
            => ResultTabs.SelectedIndex switch
            {
                0  => ("Vo.java",        "File_Filter_Java",  "Java 파일 (*.java)|*.java"),
                1  => ("Dto.kt",         "File_Filter_Kotlin","Kotlin 파일 (*.kt)|*.kt"),
                2  => ("Mapper.xml",     "File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                3  => ("Mapper.java",    "File_Filter_Java",  "Java 파일 (*.java)|*.java"),
                4  => ("SqlMap.xml",     "File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                5  => ("_MiPlatform.xml","File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                6  => ("_Nexacro.xml",   "File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                7  => ("_XBuilder.xml",  "File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                8  => (".json",          "File_Filter_Json",  "JSON 파일 (*.json)|*.json"),
                9  => ("_WebSquare.xml", "File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                10 => (".xml",           "File_Filter_Xml",   "XML 파일 (*.xml)|*.xml"),
                11 => ("_AuiGrid.js",    "File_Filter_Js",    "JavaScript 파일 (*.js)|*.js"),
                12 => ("_OpenGrid.js",   "File_Filter_Js",    "JavaScript 파일 (*.js)|*.js"),
                _  => (".txt",           "File_Filter_Txt",   "텍스트 파일 (*.txt)|*.txt"),
            };

        private string BuildFileName(string ext)
        {
            var name = OracleTypeMapper.ToPascalCase(TxtTable.Text.Trim());
            return name + ext;
        }

        // ── MiPlatform XML 생성 ──────────────────────────────────────────────
        // 컬럼명 형식 — CamelCase 우선, 대문자 토글, 그 외 소문자.
        // 모든 XML 빌더가 이 한 함수를 참조하므로 규칙은 한 곳에서 바뀐다.
        private static string ColId(ColumnInfo c, bool useCamelCase, bool useUpperCase = false)
        {
            if (useCamelCase) return OracleTypeMapper.ToCamelCase(c.ColumnName);
            if (useUpperCase) return c.ColumnName.ToUpper();
            return c.ColumnName.ToLower();
        }

        /// <summary>XML 속성값/JS 문자열로 섞이는 코멘트는 생성기 입구에서 정규화한다 —
        /// 줄바꿈이 끼면 파서 종류에 따라 구문오류(JS) 또는 글자 소실(XML)이 난다.
        /// 라벨이 없으면 컬럼명으로.</summary>
        private static string XmlLabel(ColumnInfo c)
        {
            var label = CommentTextSanitizer.Normalize(c.Comment);
            return CommentTextSanitizer.ForXmlAttribute(string.IsNullOrEmpty(label) ? c.ColumnName : label);
        }
        private static string JsLabel(ColumnInfo c)
        {
            var label = CommentTextSanitizer.Normalize(c.Comment);
            return CommentTextSanitizer.ForJsString(string.IsNullOrEmpty(label) ? c.ColumnName : label);
        }
        private static string XmlCommentLabel(ColumnInfo c)
        {
            var label = CommentTextSanitizer.Normalize(c.Comment);
            return CommentTextSanitizer.ForXmlComment(string.IsNullOrEmpty(label) ? c.ColumnName : label);
        }

        private static string BuildMiPlatformXml(string tableName, List<ColumnInfo> cols, bool useCamelCase = false, bool useUpperCase = false)
        {
            var ds = tableName.ToLower().Replace(".", "_");
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine($"<!-- MiPlatform 4  Dataset + Grid  [{tableName}] -->");
            sb.AppendLine();

            // Dataset XML
            sb.AppendLine($"<Dataset id=\"ds_{ds}\">");
            sb.AppendLine("    <ColumnInfo>");
            foreach (var col in cols)
                sb.AppendLine($"        <Column id=\"{ColId(col, useCamelCase, useUpperCase)}\" type=\"{MpType(col)}\" size=\"{MpSize(col)}\"/>");
            sb.AppendLine("    </ColumnInfo>");
            sb.AppendLine("    <Rows/>");
            sb.AppendLine("</Dataset>");
            sb.AppendLine();

            // Grid XML
            var widths = cols.Select(ColWidth).ToList();
            sb.AppendLine($"<Grid id=\"grd_{ds}\"");
            sb.AppendLine($"      x=\"0\" y=\"0\" width=\"{Math.Min(widths.Sum(), 1200)}\" height=\"300\"");
            sb.AppendLine($"      datasetid=\"ds_{ds}\">");
            sb.AppendLine("    <Formats>");
            sb.AppendLine("        <Format id=\"default\">");
            sb.AppendLine("            <Columns>");
            foreach (var w in widths) sb.AppendLine($"                <Col width=\"{w}\"/>");
            sb.AppendLine("            </Columns>");
            sb.AppendLine("            <Rows>");
            sb.AppendLine("                <Row height=\"24\" band=\"head\"/>");
            sb.AppendLine("                <Row height=\"20\" band=\"body\"/>");
            sb.AppendLine("            </Rows>");
            sb.AppendLine("            <Band id=\"head\">");
            for (int i = 0; i < cols.Count; i++)
                sb.AppendLine($"                <Cell col=\"{i}\" text=\"{XmlLabel(cols[i])}\" background=\"0xffdddddd\" halign=\"center\"/>");
            sb.AppendLine("            </Band>");
            sb.AppendLine("            <Band id=\"body\">");
            for (int i = 0; i < cols.Count; i++)
                sb.AppendLine($"                <Cell col=\"{i}\" text=\"ds_{ds}.{ColId(cols[i], useCamelCase, useUpperCase)}\" edittype=\"{MpEditType(cols[i])}\"/>");
            sb.AppendLine("            </Band>");
            sb.AppendLine("        </Format>");
            sb.AppendLine("    </Formats>");
            sb.AppendLine("</Grid>");
            return sb.ToString();
        }

        private static string BuildNexacroXml(string tableName, List<ColumnInfo> cols, bool useCamelCase = false, bool useUpperCase = false)
        {
            var ds = tableName.ToLower().Replace(".", "_");
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine($"<!-- Nexacro 17  Dataset + Grid  [{tableName}] -->");
            sb.AppendLine();

            // Dataset XML
            sb.AppendLine($"<Dataset id=\"Dataset_{ds}\">");
            sb.AppendLine("    <ColumnInfo>");
            foreach (var col in cols)
                sb.AppendLine($"        <Column id=\"{ColId(col, useCamelCase, useUpperCase)}\" type=\"{NxType(col)}\" size=\"256\"/>");
            sb.AppendLine("    </ColumnInfo>");
            sb.AppendLine("    <Rows/>");
            sb.AppendLine("</Dataset>");
            sb.AppendLine();

            // Grid XML
            var widths = cols.Select(ColWidth).ToList();
            sb.AppendLine($"<Grid id=\"Grid_{ds}\" taborder=\"10\"");
            sb.AppendLine($"      Left=\"0\" Top=\"0\" Width=\"{Math.Min(widths.Sum(), 1200)}\" Height=\"300\"");
            sb.AppendLine($"      datasetid=\"Dataset_{ds}\">");
            sb.AppendLine("    <Formats>");
            sb.AppendLine("        <Format id=\"default\">");
            sb.AppendLine("            <Columns>");
            foreach (var w in widths) sb.AppendLine($"                <Column size=\"{w}\"/>");
            sb.AppendLine("            </Columns>");
            sb.AppendLine("            <Rows>");
            sb.AppendLine("                <Row size=\"24\" band=\"head\"/>");
            sb.AppendLine("                <Row size=\"20\" band=\"body\"/>");
            sb.AppendLine("            </Rows>");
            sb.AppendLine("            <Band id=\"head\">");
            foreach (var col in cols)
                sb.AppendLine($"                <Cell text=\"{XmlLabel(col)}\"/>");
            sb.AppendLine("            </Band>");
            sb.AppendLine("            <Band id=\"body\">");
            foreach (var col in cols)
                sb.AppendLine($"                <Cell text=\"bind:{ColId(col, useCamelCase, useUpperCase)}\" edittype=\"{NxEditType(col)}\"/>");
            sb.AppendLine("            </Band>");
            sb.AppendLine("        </Format>");
            sb.AppendLine("    </Formats>");
            sb.AppendLine("</Grid>");
            return sb.ToString();
        }

        private static string BuildXBuilderXml(string tableName, List<ColumnInfo> cols, bool useCamelCase = false, bool useUpperCase = false)
        {
            var ds = tableName.ToLower().Replace(".", "_");
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine($"<!-- DevOn XBuilder  Grid Definition  [{tableName}] -->");
            sb.AppendLine();
            sb.AppendLine($"<xbGridConfig id=\"grd_{ds}\" datasetId=\"ds_{ds}\"");
            sb.AppendLine($"              width=\"{Math.Min(cols.Select(ColWidth).Sum(), 1200)}\" height=\"300\">");
            sb.AppendLine("    <Header>");
            sb.AppendLine("        <Row height=\"25\">");
            foreach (var col in cols)
                sb.AppendLine($"            <Col text=\"{XmlLabel(col)}\" width=\"{ColWidth(col)}\" halign=\"CENTER\" datatype=\"{XbType(col)}\"/>");
            sb.AppendLine("        </Row>");
            sb.AppendLine("    </Header>");
            sb.AppendLine("    <Body>");
            sb.AppendLine("        <Row height=\"22\">");
            foreach (var col in cols)
                sb.AppendLine($"            <Col id=\"{ColId(col, useCamelCase, useUpperCase)}\" datatype=\"{XbType(col)}\" width=\"{ColWidth(col)}\" edittype=\"{XbEditType(col)}\"/>");
            sb.AppendLine("        </Row>");
            sb.AppendLine("    </Body>");
            sb.AppendLine("    <Dataset>");
            sb.AppendLine("        <dsColumnInfo>");
            foreach (var col in cols)
                sb.AppendLine($"            <Col id=\"{ColId(col, useCamelCase, useUpperCase)}\" type=\"{XbType(col)}\" size=\"{col.DataLength ?? (col.DataPrecision > 0 ? col.DataPrecision : 256)}\"/>");
            sb.AppendLine("        </dsColumnInfo>");
            sb.AppendLine("    </Dataset>");
            sb.AppendLine("</xbGridConfig>");
            return sb.ToString();
        }

        // ── JSON / XML / WebSquare / 그리드 JS ──────────────────

        private static string BuildWebSquareXml(string name, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
        {
            var ds = name.ToLower().Replace(".", "_");
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine($"<!-- WebSquare5  dataList + gridView  [{name}] -->");
            sb.AppendLine("<w2:widget xmlns:w2=\"http://www.w2soft.com/websquare\">");
            sb.AppendLine();
            sb.AppendLine($"    <w2:dataList id=\"dsList_{ds}\">");
            sb.AppendLine("        <w2:columnInfo>");
            foreach (var col in cols)
                sb.AppendLine($"            <w2:column id=\"{ColId(col, useCamelCase, useUpperCase)}\" type=\"{WsType(col)}\" size=\"{WsSize(col)}\"/>");
            sb.AppendLine("        </w2:columnInfo>");
            sb.AppendLine("    </w2:dataList>");
            sb.AppendLine();

            var widths = cols.Select(ColWidth).ToList();
            sb.AppendLine($"    <w2:gridView id=\"gridView_{ds}\" dataListId=\"dsList_{ds}\"");
            sb.AppendLine($"                width=\"{Math.Min(widths.Sum(), 1200)}\" height=\"300\">");
            sb.AppendLine("        <w2:head>");
            sb.AppendLine("            <w2:row>");
            foreach (var (col, w) in cols.Zip(widths))
                sb.AppendLine($"                <w2:column title=\"{XmlLabel(col)}\" width=\"{w}\" dataType=\"{WsType(col)}\" editType=\"{WsEditType(col)}\"/>");
            sb.AppendLine("            </w2:row>");
            sb.AppendLine("        </w2:head>");
            sb.AppendLine("        <w2:body>");
            sb.AppendLine("            <w2:row>");
            foreach (var (col, w) in cols.Zip(widths))
                sb.AppendLine($"                <w2:column id=\"{ColId(col, useCamelCase, useUpperCase)}\" width=\"{w}\" dataType=\"{WsType(col)}\" editType=\"{WsEditType(col)}\"/>");
            sb.AppendLine("            </w2:row>");
            sb.AppendLine("        </w2:body>");
            sb.AppendLine("    </w2:gridView>");
            sb.AppendLine();
            sb.AppendLine("</w2:widget>");
            return sb.ToString();
        }

        private static string WsType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => c.DataScale > 0 ? "FLOAT" : "NUMBER",
            "DATE" or "TIMESTAMP" => "DATE",
            _                     => "STRING",
        };
        private static string WsSize(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => (c.DataPrecision ?? 18).ToString(),
            "DATE" or "TIMESTAMP" => "256",
            _                     => (c.DataLength ?? 256).ToString(),
        };
        private static string WsEditType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"              => "number",
            "DATE" or "TIMESTAMP" => "date",
            _                     => "text",
        };

        private static string BuildJsonSample(string name, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            for (int i = 0; i < cols.Count; i++)
            {
                var col = cols[i];
                var id = ColId(col, useCamelCase, useUpperCase);
                var sample = JsonSampleValue(col);
                var comma = i < cols.Count - 1 ? "," : "";
                sb.AppendLine($"  \"{id}\": {sample}{comma}");
            }
            sb.AppendLine("}");
            return sb.ToString();
        }
        private static string JsonSampleValue(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"              => c.DataScale > 0 ? "0.00" : "0",
            "DATE" or "TIMESTAMP" => "\"2026-01-01\"",
            "BLOB" or "CLOB"      => "null",
            _                     => "\"\"",
        };

        private static string BuildXmlSample(string name, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
        {
            var root = OracleTypeMapper.ToPascalCase(name);
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine($"<{root}>");
            foreach (var col in cols)
            {
                var id = ColId(col, useCamelCase, useUpperCase);
                var sample = XmlSampleValue(col);
                sb.AppendLine($"    <!-- {XmlCommentLabel(col)} -->");
                sb.AppendLine($"    <{id}>{sample}</{id}>");
            }
            sb.AppendLine($"</{root}>");
            return sb.ToString();
        }
        private static string XmlSampleValue(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"              => c.DataScale > 0 ? "0.00" : "0",
            "DATE" or "TIMESTAMP" => "2026-01-01",
            _                     => "",
        };

        private static string BuildAuiGridJs(string tableName, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"// AUI Grid columnLayout — [{tableName}]");
            sb.AppendLine("var columnLayout = [");
            for (int i = 0; i < cols.Count; i++)
            {
                var col = cols[i];
                var id = ColId(col, useCamelCase, useUpperCase);
                var comma = i < cols.Count - 1 ? "," : "";
                sb.AppendLine($"    {{ dataField: \"{id}\", headerText: \"{JsLabel(col)}\", dataType: \"{AuiDataType(col)}\", width: {ColWidth(col)} }}{comma}");
            }
            sb.AppendLine("];");
            sb.AppendLine();
            sb.AppendLine("var gridProps = {");
            sb.AppendLine("    editable: true,");
            sb.AppendLine("    showRowCheckColumn: true,");
            sb.AppendLine("    showStateColumn: true");
            sb.AppendLine("};");
            sb.AppendLine();
            sb.AppendLine("// AUIGrid.create(\"#gridWrap\", columnLayout, gridProps);");
            return sb.ToString();
        }

        private static string BuildOpenGridJs(string tableName, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
            => OpenGridColumnGenerator.Generate(tableName, cols, useCamelCase, useUpperCase);

        private static string AuiDataType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => c.DataScale > 0 ? "float" : "numeric",
            "DATE" or "TIMESTAMP" => "date",
            _                     => "string",
        };

        private static string MpType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => c.DataScale > 0 ? "FLOAT" : "INT",
            "DATE" or "TIMESTAMP" => "DATE",
            _                     => "STRING",
        };

        private static string MpSize(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => "18",
            "DATE" or "TIMESTAMP" => "256",
            _                     => (c.DataLength ?? 256).ToString(),
        };

        private static string MpEditType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => "normaledit",
            "DATE" or "TIMESTAMP" => "dateedit",
            _                     => "normaledit",
        };

        private static string NxType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => c.DataScale > 0 ? "FLOAT" : "INT",
            "DATE" or "TIMESTAMP" => "DATETIME",
            _                     => "STRING",
        };

        private static string NxEditType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => "number",
            "DATE" or "TIMESTAMP" => "datetime",
            _                     => "text",
        };

        private static string XbType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => c.DataScale > 0 ? "FLOAT" : "INT",
            "DATE" or "TIMESTAMP" => "DATE",
            _                     => "STRING",
        };

        private static string XbEditType(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"  => "EDIT",
            "DATE" or "TIMESTAMP" => "DATE",
            _                     => "EDIT",
        };

        private static int ColWidth(ColumnInfo c) => c.DataType switch
        {
            "NUMBER"              => 80,
            "DATE" or "TIMESTAMP" => 110,
            _ when c.DataLength <= 10 => 70,
            _ when c.DataLength <= 30 => 100,
            _ when c.DataLength <= 100 => 130,
            _                         => 160,
        };

        private void SetStatus(string msg, bool isError = false)
        {
            TxtStatus.Text       = msg;
            TxtStatus.Foreground = isError
                ? (System.Windows.Media.Brush)FindResource("ErrorBrush")
                : (System.Windows.Media.Brush)FindResource("SubtleBrush");
        }
    }
}

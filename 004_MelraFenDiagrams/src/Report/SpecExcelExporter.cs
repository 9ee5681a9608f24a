using ClosedXML.Excel;
using MelraFen.Abstractions;
using MelraFen.Core.Report;


namespace MelraFen.Diagrams.Report;

/// <summary>
/// 명세서 <see cref="SpecDocument"/> 를 Excel 통합 문서로 옮겨요. 표지를 첫 시트로 두고, 테이블 문서면
/// 「테이블목록」·「컬럼」·「인덱스」·「외래키」 시트를, 루틴류 문서면 「복잡도」·「등급범례」 시트를 만들고,
/// 마지막에 「못읽은항목」 시트를 둬요. HTML 이 「DB 오브젝트 하나 = 문단 하나」면, 여기서는
/// 「DB 오브젝트 하나 = 시트의 행 여러 개」이고 외래키는 컬럼 쌍마다 행 하나예요(복합키 제약은 행이 여럿으로 풀려요).
/// <para>
/// 못 읽은 부분은 행 하나에 그 상태와 사유를 적고, 문서 전체의 못 읽은 항목은 「표지」에 개수로 적고
/// 「못읽은항목」 시트에 전부 모아요.
/// </para>
/// <para>
/// Excel 셀 한 칸은 <b>32,767 글자</b>가 한도예요(넘으면 ClosedXML·Excel 이 삼키거나 파일을 망가뜨려요).
/// 긴 코멘트·요약이 넘으면 한도에 맞게 자르고, 그 사실을 「못읽은항목」 시트에
/// <b>우리가 잘랐다</b>는 형태로 남겨요(의도적으로 자른 것이고 원인은 Excel 의 제한).
/// </para>
/// </summary>
public sealed class SpecExcelExporter : ISpecExporter
{
    public const int MaxCellLength = 32_767;

    /// <summary>잘랐음을 알리는 꼬리표 — 원문에 없는 글자라 「문서의 내용」이 아니라 가공한 흔적이에요.</summary>
    public const string TruncationMark = "… (잘렸습니다)";

    public const string NotReadSheetName = "못읽은항목";

    /// <summary>화면에서 껐지만 파일에는 남아 있는 항목이 있다는 표시예요. 화면에서 껐다고 해서 파일에서 빠지는 것은
    /// 아니니, 파일을 받은 사람이 그것이 빠졌다고 오해하지 않게 적어요.</summary>
    public const string HiddenItemsIncludedMark = "⚠ 이 파일에는 화면에서 끈 항목도 들어 있습니다";

    /// <summary>복잡도 시트 이름 — <see cref="ComplexityLegend.Headers"/>/<see cref="ComplexityLegend.BandRows"/>
    /// 참고표와 같은 근거로 등급·지표를 적어요.</summary>
    public const string ComplexitySheetName = "복잡도";

    /// <summary>등급 범례 시트 이름 — 같은 통합 문서의 「복잡도」가 적은 등급이 무엇으로 정해졌는지 한 데 모아요.</summary>
    public const string ComplexityLegendSheetName = "등급범례";

    private readonly SpecHtmlOptions? _screenOptions;

    /// <summary>기본 생성자 — 화면에서 무엇을 껐는지 모르니 「화면에서 껐지만 파일에는 남아 있다」를 적지 않아요.</summary>
    public SpecExcelExporter() { }

    /// <summary>화면에서 무엇을 껐는지 알려 주는 생성자 — 껐지만 파일에는 그대로 들어 있는 칸을 표지에 적어요.</summary>
    public SpecExcelExporter(SpecHtmlOptions screenOptions)
    {
        _screenOptions = screenOptions;
    }

    public SpecExportFormat Format => SpecExportFormat.Excel;
    public string FileExtension => ".xlsx";

    /// <summary>
    /// ClosedXML 은 순수 파일 작성 라이브러리예요 — 파일만 만들 때에는 UI 스레드가 필요 없어요.
    /// </summary>
    public bool RequiresUiThread => false;

    public Task<SpecExportResult> ExportAsync(SpecDocument doc, string filePath,
                                              IProgress<SpecExportProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var omissions = new List<SpecNote>();
        using var workbook = new XLWorkbook();

        // 못 읽은 항목을 한 집합으로 모아요 — 표지와 「못읽은항목」 시트가 같은 집합을 써요.
        var notRead = CollectNotRead(doc);
        // The cover is written before any other sheet, so it becomes the first sheet. Its cuts
        // reach omissions before the data sheets add theirs.
        WriteCover(workbook, doc, notRead, omissions);

        // 루틴류 문서는 테이블 시트 대신 등급 시트와 그 범례만 둬요.
        var complexityEntries = doc.Entries.OfType<ComplexityEntry>().ToList();
        // Only one of the two sheet sets is written. A document that contains even a single
        // ComplexityEntry gets no table, column, index or foreign-key sheets, and any TableSpec
        // entries in it do not appear in the file.
        if (complexityEntries.Count > 0)
        {
            WriteComplexity(workbook, complexityEntries, omissions);
            WriteComplexityLegend(workbook);
        }
        else
        {
            WriteTableList(workbook, doc, omissions);
            WriteColumns(workbook, doc, omissions, progress, ct);
            WriteIndexes(workbook, doc, omissions, ct);
            WriteForeignKeys(workbook, doc, omissions, ct);
        }

        // This must be the last sheet written. It lists the omissions that every earlier sheet
        // added, and any sheet written after it would have its cuts left off the list.
        WriteNotRead(workbook, notRead, omissions);

        // The file exists only after this save. Nothing is written before it, so if the export is
        // cancelled or throws earlier, no file is left at filePath.
        workbook.SaveAs(filePath);
        // The reported size is read back from the saved file, so it is the real size on disk.
        long bytes = new FileInfo(filePath).Length;
        // Work runs synchronously and returns a finished task. A caller that needs to stay
        // responsive has to move this call off its own thread. RequiresUiThread is false, which
        // allows that.
        return Task.FromResult(new SpecExportResult(true, bytes, null, omissions));
    }

    // 표지: HTML 이 문서 최상단에 두는 표지를, Excel 에서도 첫 시트로 둬요.
    private void WriteCover(XLWorkbook wb, SpecDocument doc, IReadOnlyList<SpecNote> notRead, List<SpecNote> omissions)
    {
        IXLWorksheet ws = wb.Worksheets.Add("표지");
        int row = 1;
        ws.Cell(row++, 1).Value = Cut(doc.Title, "표지", "제목", omissions);

        // 화면에서 껐지만 파일에는 들어 있는 항목이 하나라도 있으면 제목 바로 아래에 적어요.
        var hiddenOnScreen = HiddenButIncluded(_screenOptions);
        if (hiddenOnScreen.Count > 0)
        {
            // The text written here is the same as HiddenItemsIncludedMark, followed by the labels
            // of the parts switched off on screen.
            ws.Cell(row++, 1).Value = "⚠ 이 파일에는 화면에서 끈 항목도 들어 있습니다 — 끈 항목: " + string.Join(", ", hiddenOnScreen);
        }

        ws.Cell(row, 1).Value = "도구"; ws.Cell(row++, 2).Value = doc.ToolName + " " + doc.ToolVersion;
        ws.Cell(row, 1).Value = "DB 제품"; ws.Cell(row++, 2).Value = doc.Provider.ToString();
        ws.Cell(row, 1).Value = "접속"; ws.Cell(row++, 2).Value = doc.ConnectionLabel ?? "(표시할 접속 라벨이 없습니다)";
        ws.Cell(row, 1).Value = "만든 시각"; ws.Cell(row++, 2).Value = doc.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss");
        // This counts every entry in the document, whatever kind it is.
        ws.Cell(row, 1).Value = "대상 오브젝트 수"; ws.Cell(row++, 2).Value = doc.Entries.Count;
        row++;

        ws.Cell(row++, 1).Value = "대상 목록";
        foreach (var e in doc.Entries)
        {
            ws.Cell(row++, 2).Value = e.Name.ToString();
        }
        row++;

        // 문서의 못 읽은 항목은 Excel 에서도 숨기지 않고 표지에 눈에 잘 띄게 표시해요 — 자세한 것은 「못읽은항목」 시트에 있어요.
        ws.Cell(row++, 1).Value = notRead.Count == 0
            ? "못 읽은 항목: 없습니다 (전부 읽었습니다)"
            : $"⚠ 못 읽은 항목 {notRead.Count} 건 — 자세한 것은 「{NotReadSheetName}」 시트에 있습니다";
        // The cover lists at most 20 of the items that could not be read. The note added below
        // records that the list on the cover is shortened.
        foreach (var item in notRead.Take(20))
        {
            ws.Cell(row++, 2).Value = Cut(item.Item + " — " + item.Why, "표지", item.Item, omissions);
        }
        if (notRead.Count > 20)
        {
            // For example, with 35 items the cover shows 20 of them and then the line "… 그리고 15 건
            // 더".
            ws.Cell(row++, 2).Value = $"… 그리고 {notRead.Count - 20} 건 더 ({NotReadSheetName} 시트 참조)";
            // 그 20건이 전부라고 읽히지 않게 덧붙임을 적어요 —
            // 「못읽은항목」 시트 자체에는 전부 들어가요.
            omissions.Add(new SpecNote(
                "표지의 못 읽은 항목 요약",
                $"표지에는 앞 20건만 적었습니다 — 전체는 {notRead.Count} 건입니다.",
                NotReadSheetName));
        }

        ws.Columns().AdjustToContents();
    }

    private void WriteTableList(XLWorkbook wb, SpecDocument doc, List<SpecNote> omissions)
    {
        IXLWorksheet ws = wb.Worksheets.Add("테이블목록");
        Header(ws, "소유자", "이름", "코멘트", "컬럼 수", "기본키", "나가는 FK", "들어오는 FK");
        int row = 2;
        foreach (var t in doc.Entries.OfType<TableSpec>())
        {
            ws.Cell(row, 1).Value = t.Name.Schema ?? "(모름)";
            ws.Cell(row, 2).Value = t.Name.Name;

            // 읽은 코멘트는 그대로 잇고, 읽지 못했으면(권한 없음/안 읽음/못 읽음) 그 상태를 말로 적어요.
            var commentInline = t.TableComment.State == SpecSectionState.Ok
                ? string.Join(" ", t.TableComment.Values)
                : Word(t.TableComment.State);
            ws.Cell(row, 3).Value = Cut(commentInline, "테이블목록", $"{t.Name} 코멘트", omissions);

            // A section that could not be read shows its state word in place of a count, so it is
            // never shown as 0.
            ws.Cell(row, 4).Value = CountOrWord(t.Columns);
            ws.Cell(row, 5).Value = t.PrimaryKeyColumns.State == SpecSectionState.Ok
                ? string.Join(", ", t.PrimaryKeyColumns.Values)
                : Word(t.PrimaryKeyColumns.State);
            ws.Cell(row, 6).Value = CountOrWord(t.OutgoingForeignKeys);
            ws.Cell(row, 7).Value = CountOrWord(t.IncomingForeignKeys);
            row++;
        }
        ws.Columns().AdjustToContents();
    }

    private void WriteColumns(XLWorkbook wb, SpecDocument doc, List<SpecNote> omissions,
                              IProgress<SpecExportProgress>? progress, CancellationToken ct)
    {
        IXLWorksheet ws = wb.Worksheets.Add("컬럼");
        Header(ws, "테이블", "순서", "이름", "타입", "길이", "정밀도", "소수", "NULL 허용", "기본값", "기본키", "외래키", "코멘트");
        int row = 2;
        int n = 0;
        var tables = doc.Entries.OfType<TableSpec>().ToList();

        foreach (var t in tables)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported before each table is written. Processed counts the tables
            // already finished, and a final report after the loop makes it equal to Total.
            progress?.Report(new SpecExportProgress(n, tables.Count, t.Name.ToString()));

            // 컬럼을 읽지 못한 테이블은 행 하나에 그 상태와 사유를 적어요 — 테이블이 시트에서 조용히 사라지지 않게요.
            if (t.Columns.State != SpecSectionState.Ok)
            {
                ws.Cell(row, 1).Value = t.Name.ToString();
                ws.Cell(row, 3).Value = Word(t.Columns.State);
                ws.Cell(row, 12).Value = t.Columns.Reason ?? "";
                row++;
                // A table whose columns could not be read still counts as processed, so the
                // progress total is reached.
                n++;
                continue;
            }

            foreach (var c in t.Columns.Values)
            {
                ws.Cell(row, 1).Value = t.Name.ToString();
                ws.Cell(row, 2).Value = c.Info.Position;
                ws.Cell(row, 3).Value = c.Info.ColumnName;
                ws.Cell(row, 4).Value = c.Info.DataType;
                // int? 는 값이 있을 때만 넣어요 — null 은 비워둬요, 거짓 숫자로 채우지 않아요.
                SetNullableNumber(ws.Cell(row, 5), c.Info.Length);
                SetNullableNumber(ws.Cell(row, 6), c.Info.Precision);
                SetNullableNumber(ws.Cell(row, 7), c.Info.Scale);
                ws.Cell(row, 8).Value = c.Info.IsNullable ? "Y" : "N";
                ws.Cell(row, 9).Value = c.Info.DefaultValue ?? "";
                // Marks the column as PK or PK plus its position in the key, for example PK2 for
                // the second key column. Columns that are not part of the key stay blank.
                ws.Cell(row, 10).Value = !c.IsPrimaryKey ? "" : c.PrimaryKeyPosition is { } pos ? $"PK{pos}" : "PK";
                ws.Cell(row, 11).Value = c.IsForeignKey ? "FK" : "";
                ws.Cell(row, 12).Value = Cut(c.Comment ?? "", "컬럼", $"{t.Name}.{c.Info.ColumnName} 코멘트", omissions);
                row++;
            }
            n++;
        }
        progress?.Report(new SpecExportProgress(n, tables.Count, "컬럼 시트 완료"));
        ws.Columns().AdjustToContents();
    }

    private void WriteIndexes(XLWorkbook wb, SpecDocument doc, List<SpecNote> omissions, CancellationToken ct)
    {
        IXLWorksheet ws = wb.Worksheets.Add("인덱스");
        Header(ws, "테이블", "인덱스", "종류", "유일", "순번", "컬럼", "내림차순", "상태");
        int row = 2;
        foreach (var t in doc.Entries.OfType<TableSpec>())
        {
            ct.ThrowIfCancellationRequested();

            // 읽지 못한 경우는 행 하나로 적어요 — 인덱스가 0개라는 「사실」로 바꾸지 않아요.
            if (t.Indexes.State != SpecSectionState.Ok)
            {
                ws.Cell(row, 1).Value = t.Name.ToString();
                ws.Cell(row, 2).Value = Word(t.Indexes.State);
                ws.Cell(row, 8).Value = t.Indexes.Reason ?? "";
                row++;
                continue;
            }
            foreach (var idx in t.Indexes.Values)
            {
                // Each column of an index gets its own row. An index with no columns therefore
                // produces no row.
                foreach (var col in idx.Columns)
                {
                    ws.Cell(row, 1).Value = t.Name.ToString();
                    ws.Cell(row, 2).Value = idx.IndexName;
                    ws.Cell(row, 3).Value = idx.IndexType;
                    ws.Cell(row, 4).Value = idx.IsUnique ? "Y" : "N";
                    ws.Cell(row, 5).Value = col.Position;
                    ws.Cell(row, 6).Value = col.ColumnName;
                    // A null Descending is written as 모름 and never as N.
                    ws.Cell(row, 7).Value = !col.Descending.HasValue ? "모름" : col.Descending.Value ? "Y" : "N";
                    ws.Cell(row, 8).Value = idx.Status ?? "";
                    row++;
                }
            }
        }
        ws.Columns().AdjustToContents();
    }

    private void WriteForeignKeys(XLWorkbook wb, SpecDocument doc, List<SpecNote> omissions, CancellationToken ct)
    {
        IXLWorksheet ws = wb.Worksheets.Add("외래키");
        Header(ws, "방향", "제약명", "자식 테이블", "자식 컬럼", "순번", "부모 테이블", "부모 컬럼", "삭제규칙", "변경규칙", "상태", "자기참조", "스키마 간");
        int row = 2;
        foreach (var t in doc.Entries.OfType<TableSpec>())
        {
            ct.ThrowIfCancellationRequested();
            // The outgoing foreign keys come first, then the incoming ones. A foreign key between
            // two tables in the document therefore appears twice, once on each side.
            row = WriteFkSection(ws, row, t, "나감", t.OutgoingForeignKeys);
            row = WriteFkSection(ws, row, t, "들어옴", t.IncomingForeignKeys);
        }
        ws.Columns().AdjustToContents();
    }

    private static int WriteFkSection(IXLWorksheet ws, int row, TableSpec table, string direction,
                                      SpecSection<ForeignKeyInfo> section)
    {
        if (section.State != SpecSectionState.Ok)
        {
            ws.Cell(row, 1).Value = direction;
            ws.Cell(row, 2).Value = Word(section.State);
            ws.Cell(row, 3).Value = table.Name.ToString();
            ws.Cell(row, 10).Value = section.Reason ?? "";
            // A section that could not be read takes up exactly one row, which puts its state word
            // where the constraint name would go.
            return row + 1;
        }
        foreach (var fk in section.Values)
        {
            // FK 한 줄은 컬럼 쌍 하나예요 — 여럿이면(복합 FK) 행을 묶지 않고 풀어 놔요.
            foreach (var pair in fk.Columns)
            {
                ws.Cell(row, 1).Value = direction;
                ws.Cell(row, 2).Value = fk.ConstraintName;
                ws.Cell(row, 3).Value = fk.FromTable.ToString();
                ws.Cell(row, 4).Value = pair.FromColumn;
                ws.Cell(row, 5).Value = pair.Position;
                ws.Cell(row, 6).Value = fk.ToTable.ToString();
                ws.Cell(row, 7).Value = pair.ToColumn;
                ws.Cell(row, 8).Value = fk.DeleteRule.ToString();
                ws.Cell(row, 9).Value = fk.UpdateRule.ToString();
                ws.Cell(row, 10).Value = fk.State.ToString();
                ws.Cell(row, 11).Value = fk.IsSelfReference ? "Y" : "N";
                // A null IsCrossSchema is written as 모름 and never as N.
                ws.Cell(row, 12).Value = !fk.IsCrossSchema.HasValue ? "모름" : fk.IsCrossSchema.Value ? "Y" : "N";
                row++;
            }
        }
        return row;
    }

    private void WriteNotRead(XLWorkbook wb, IReadOnlyList<SpecNote> notRead, List<SpecNote> omissions)
    {
        IXLWorksheet ws = wb.Worksheets.Add(NotReadSheetName);
        Header(ws, "대상·항목", "사유", "출처");
        int row = 2;
        // Notes are cut with Cut here, which can add to omissions. That happens before the
        // omissions loop below, so cuts made on this sheet still appear on it.
        foreach (var item in notRead)
        {
            ws.Cell(row, 1).Value = Cut(item.Item, NotReadSheetName, item.Item, omissions);
            ws.Cell(row, 2).Value = Cut(item.Why, NotReadSheetName, item.Item, omissions);
            ws.Cell(row, 3).Value = item.Basis;
            row++;
        }
        // 내보내는 과정에서 잘라낸 것도 여기에 빠짐없이 적어요.
        foreach (var o in omissions)
        {
            // These cells are not passed through Cut. Cut itself adds to omissions, and calling it
            // here would change the list while it is being looped over.
            ws.Cell(row, 1).Value = o.Item;
            ws.Cell(row, 2).Value = o.Why;
            ws.Cell(row, 3).Value = o.Basis;
            row++;
        }
        ws.Columns().AdjustToContents();
    }

    private void WriteComplexity(XLWorkbook wb, IReadOnlyList<ComplexityEntry> entries, List<SpecNote> omissions)
    {
        IXLWorksheet ws = wb.Worksheets.Add(ComplexitySheetName);
        // 등급·등급 근거는 「이름/판정」 바로 뒤에 두고, 「참고(어휘 추정)」 열은 숫자 열 곁에 나란히 남겨요.
        Header(ws, "스키마", "이름", "종류", "판정", "등급", "등급 근거",
            "CC", "COG", "NEST", "LOC", "참고(어휘 추정)",
            "재귀/순환", "내장 SQL 문 수", "멤버 수", "최악 멤버", "T", "SUBQ", "PRED", "SET", "DEP", "상태", "비고");

        int row = 2;
        foreach (var entry in entries)
        {
            // Only the first result row of each entry is written to the sheet.
            ComplexityRow? funnel = entry.Result.Values.Count > 0 ? entry.Result.Values[0] : null;
            ws.Cell(row, 1).Value = entry.Name.Schema ?? "";
            ws.Cell(row, 2).Value = entry.Name.Name;
            ws.Cell(row, 3).Value = entry.Type.ToString();
            // An entry with no result rows still gets one row with its schema, name and type, so
            // it does not drop out of the sheet.
            if (funnel is null)
            {
                // 결과 행이 없는 오브젝트는 그 오브젝트를 식별하는 행 하나만 남겨요.
                row++;
                continue;
            }
            ws.Cell(row, 4).Value = SpecHtmlRenderer.VerdictText(funnel.Verdict);
            // When the grade is null, its cell is left empty rather than filled with a number.
            if (funnel.Grade is { } grade) ws.Cell(row, 5).Value = grade;
            ws.Cell(row, 6).Value = Cut(funnel.GradeBasis, ComplexitySheetName, $"{entry.Name} 근거", omissions);
            // SetText leaves the cell empty for null or empty values, so a missing metric is never
            // written as an empty-string value.
            SetText(ws.Cell(row, 7), funnel.Cc);
            SetText(ws.Cell(row, 8), funnel.Cog);
            SetText(ws.Cell(row, 9), funnel.Nest);
            SetText(ws.Cell(row, 10), funnel.Loc);
            SetText(ws.Cell(row, 11), funnel.CcLexicalNote);
            SetText(ws.Cell(row, 12), funnel.Recursion);
            SetText(ws.Cell(row, 13), funnel.EmbeddedSqlCount);
            // MemberCount is written even when it is zero.
            ws.Cell(row, 14).Value = funnel.MemberCount;
            SetText(ws.Cell(row, 15), funnel.WorstMember);
            SetText(ws.Cell(row, 16), funnel.ViewRefs);
            SetText(ws.Cell(row, 17), funnel.SubqDepth);
            SetText(ws.Cell(row, 18), funnel.PredCount);
            SetText(ws.Cell(row, 19), funnel.SetOps);
            SetText(ws.Cell(row, 20), funnel.ViewDepth);
            SetText(ws.Cell(row, 21), funnel.Status);
            if (!string.IsNullOrEmpty(funnel.ReasonText))
            {
                ws.Cell(row, 22).Value = Cut(funnel.ReasonText, ComplexitySheetName, $"{entry.Name} 비고", omissions);
            }
            row++;
        }

        // The header row stays fixed while the sheet scrolls, because this sheet has 22 columns.
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
    }

    /// <summary>「등급범례」 시트 — 등급 공식 설명, 밴드 표, 근거 표, 차이·한계를 차례로 적어요.</summary>
    private void WriteComplexityLegend(XLWorkbook wb)
    {
        IXLWorksheet ws = wb.Worksheets.Add(ComplexityLegendSheetName);
        // Worked example: band 2 with sub-step 1 gives 4·2 + 1 + 1 = 10. LOC over 1000 adds 4, but
        // the grade is capped at 20.
        ws.Cell(1, 1).Value = "등급 = 4·밴드(B 0~4) + 세분(s 0~3) + 1 → 1~20. 아래 표는 각 밴드의 지표 경계와 그 밴드가 덮는 등급 범위예요. "
            + "여러 지표 중 가장 높은 밴드가 등급을 정해요(worst-of). 재귀/순환·GROUP BY 집계는 세분 +1, LOC>1000 은 등급 +4(상한 20).";

        // Row 2 is left blank to separate the explanation from the band table.
        int row = 3;
        var headers = ComplexityLegend.Headers;
        for (var i = 0; i < headers.Count; i++)
        {
            ws.Cell(row, i + 1).Value = headers[i];
            ws.Cell(row, i + 1).Style.Font.Bold = true;
        }

        row++;
        foreach (var band in ComplexityLegend.BandRows())
        {
            for (var i = 0; i < band.Count; i++)
            {
                ws.Cell(row, i + 1).Value = band[i];
            }
            row++;
        }

        row++;
        var provenance = ComplexityLegend.ProvenanceHeaders;
        for (var i = 0; i < provenance.Count; i++)
        {
            ws.Cell(row, i + 1).Value = provenance[i];
            ws.Cell(row, i + 1).Style.Font.Bold = true;
        }
        row++;
        foreach (var item in ComplexityLegend.ProvenanceRows())
        {
            for (var i = 0; i < item.Count; i++)
            {
                ws.Cell(row, i + 1).Value = item[i];
            }
            row++;
        }

        row++;
        ws.Cell(row, 1).Value = "차이·한계";
        ws.Cell(row, 1).Style.Font.Bold = true;
        row++;
        foreach (var text in ComplexityLegend.Limitations)
        {
            ws.Cell(row++, 1).Value = text;
        }
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Empty strings and null both leave the cell untouched.
    /// </summary>
    private static void SetText(IXLCell cell, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            cell.Value = value;
        }
    }

    /// <summary>화면에서 껐지만 파일에는 들어 있는 항목의 이름들 — 옵션을 모르면 빈 목록이에요.</summary>
    private static List<string> HiddenButIncluded(SpecHtmlOptions? options)
    {
        var hidden = new List<string>();
        // Without the screen options there is nothing to compare against, so no warning line is
        // written on the cover.
        if (options is null)
        {
            return hidden;
        }

        // These default labels are used only when no labels were given. The list only reads the
        // labels for columns, indexes, comments and foreign keys.
        SpecHtmlLabels labels = options.Labels ?? new SpecHtmlLabels(
            "컬럼", "인덱스", "외래키", "제약", "코멘트", "DDL 원문",
            "#", "이름", "자료형", "널", "키", "코멘트",
            "이름", "유일", "컬럼",
            "이름", "이 테이블", "가리키는 곳", "컬럼",
            "조건",
            "파티션", "이름", "상한값", "방식", "키 컬럼",
            "공간 잡음", "저장 공간", "테이블스페이스", "바이트", "LOB 바이트", "공간을 잡지 않았습니다.",
            "통계", "행 수(통계)", "마지막 분석", "모릅니다.",
            "출처", "만든 시각", "접속", "사용자가 뺀 항목", "못 읽은 칸",
            "없습니다.", "안 읽었습니다.",
            "읽을 권한이 없습니다 — 없는 것이 아닙니다.",
            "이 DB 에는 그 개념이 없습니다.",
            "아직 만들지 않았습니다 — 없는 것이 아닙니다.",
            "읽지 못했습니다 (우리 쪽 문제입니다).",
            "모릅니다 — 「없음」이 아닙니다.");

        if (!options.IncludeColumns) hidden.Add(labels.Columns);
        if (!options.IncludeIndexes) hidden.Add(labels.Indexes);
        if (!options.IncludeComments) hidden.Add(labels.Comment);
        if (!options.IncludeForeignKeys) hidden.Add(labels.ForeignKeys);
        return hidden;
    }

    /// <summary>문서의 못 읽은 항목과 그림마다의 경고를 한 목록으로 모아요.</summary>
    internal static IReadOnlyList<SpecNote> CollectNotRead(SpecDocument doc)
    {
        // Copies the document's notes and then adds one note for each figure warning. The
        // document's own list is not changed.
        var notes = new List<SpecNote>(doc.Notes);
        foreach (var figure in doc.Figures)
        {
            foreach (var warning in figure.Warnings)
            {
                notes.Add(new SpecNote(figure.Title, warning, figure.SourceOf));
            }
        }
        return notes;
    }

    private static void Header(IXLWorksheet ws, params string[] titles)
    {
        for (var i = 0; i < titles.Length; i++)
        {
            ws.Cell(1, i + 1).Value = titles[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }
    }

    /// <summary>
    /// A null value leaves the cell blank instead of writing 0.
    /// </summary>
    private static void SetNullableNumber(IXLCell cell, int? value)
    {
        if (value is { } number)
        {
            cell.Value = number;
        }
    }

    private static string CountOrWord<T>(SpecSection<T> section)
    {
        if (section.State != SpecSectionState.Ok)
        {
            return Word(section.State);
        }
        return section.Values.Count.ToString();
    }

    /// <summary>
    /// Uses the same state words as TableSpecBuilder, so every sheet names a missing section the
    /// same way.
    /// </summary>
    internal static string Word(SpecSectionState state) => TableSpecBuilder.StateWord(state);

    /// <summary>셀 한도를 넘는 글을 꼬리표를 붙여 자르고, 자른 사실을 <paramref name="omissions"/> 에 남겨요.</summary>
    internal static string Cut(string text, string where, string what, List<SpecNote> omissions)
    {
        // Text at the limit or under it comes back as the same string and records nothing, so a
        // 32,767-character comment is not marked as cut.
        if (text.Length <= MaxCellLength)
        {
            return text;
        }
        // Records where the cut happened and how long the text was. The record ends up in the
        // 「못읽은항목」 sheet, so a cut never goes unmentioned.
        omissions.Add(new SpecNote(
            where + " 시트의 「" + what + "」",
            $"Excel 셀 한 칸에 담을 수 있는 {MaxCellLength:N0} 글자를 넘어 잘랐습니다 — 원래 {text.Length:N0} 글자입니다.",
            "Excel 형식 제한"));
        // Cuts the text so that it plus the mark is exactly MaxCellLength characters. For example,
        // a 40,000-character comment keeps its first 32,767 − 11 = 32,756 characters and then the
        // 11-character mark, which fills the cell to the limit. The length check counts UTF-16
        // units, the same unit as the Excel limit.
        return string.Concat(text.AsSpan(0, MaxCellLength - TruncationMark.Length), TruncationMark);
    }
}

/*
 * Builds the text tables and footnotes for a report's complexity-grade legend: a band table with
 * one row per band B0–B4, a provenance table giving each indicator's band bounds and citation, a
 * formula note and limitation notes. Both tables read ComplexityGrader's PL/SQL band table
 * followed by its view band table. The indicator cells therefore come in that concatenated order.
 * The fixed names in Headers line up only if the concatenation yields the indicators in that same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelraFen.Core.Analysis.Complexity;

namespace MelraFen.Diagrams.Report;

public static class ComplexityLegend
{
    /// <summary>
    /// Indexed by band number, so BandRows needs exactly five entries here, one for each of B0–B4.
    /// </summary>
    private static readonly string[] Severity = { "낮음", "주의", "보통", "높음", "매우 높음" };

    /// <summary>밴드 표의 머리글(밴드 / 등급 범위 / 심각도 + 지표 순).</summary>
    public static IReadOnlyList<string> Headers { get; } = new[]
    {
        "밴드", "등급 범위", "심각도",
        "CC", "COG", "NEST", "T", "SUBQ", "PRED", "SET", "DEP",
    };

    /// <summary>5행(B0–B4). 행마다 같은 B값의 PL/SQL·VIEW 지표 경계를 나란히 보여 줘요.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> BandRows()
    {
        var plsql = ComplexityGrader.PlSqlBandTable;
        var view = ComplexityGrader.ViewBandTable;
        // PL/SQL indicators come first, then view indicators, and that order becomes the column
        // order after the three fixed cells.
        var byIndicator = plsql.Concat(view).ToList();

        var rows = new List<IReadOnlyList<string>>(5);
        for (int b = 0; b < 5; b++)
        {
            // Band b covers grades 4b+1 through 4b+4, so B0 gives "1–4", B2 gives "9–12" and B4
            // gives "17–20".
            var cells = new List<string>(Headers.Count) { $"B{b}", $"{4 * b + 1}–{4 * b + 4}", Severity[b] };
            // Each indicator must carry at least five bands, because Bands[b] is read for every b
            // from 0 to 4.
            foreach (var info in byIndicator) cells.Add(FormatBand(info.Bands[b]));
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>등급 산식 각주 본문.</summary>
    public const string FormulaNote =
        "등급 = 4·밴드(B 0~4) + 세분(s 0~3) + 1 → 1~20. 아래 표는 각 밴드의 지표 경계와 그 밴드가 덮는 등급 범위예요. 여러 지표 중 가장 높은 밴드가 등급을 정해요(worst-of). 재귀/순환·GROUP BY 집계는 세분 +1, LOC>1000 은 등급 +4(상한 20).";

    /// <summary>지표별 밴드 경계와 전거.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> ProvenanceRows()
    {
        var rows = new List<IReadOnlyList<string>>();
        // One row per indicator, in the same order as the band table's indicator columns.
        foreach (var info in ComplexityGrader.PlSqlBandTable.Concat(ComplexityGrader.ViewBandTable))
            rows.Add(new[]
            {
                info.Indicator,
                string.Join(" / ", info.Bands.Select(FormatBand)),
                CitationOf(info.Indicator),
            });
        return rows;
    }

    public static IReadOnlyList<string> ProvenanceHeaders { get; } = new[] { "지표", "밴드 경계(B0–B4)", "전거" };

    /// <summary>
    /// A null Hi is the open-ended top band, shown as "≥Lo". Hi equal to Lo is a single point, and
    /// anything else is a range. For example, (3,5) gives "3–5", (7,7) gives "7" and (10,null)
    /// gives "≥10".
    /// </summary>
    private static string FormatBand((int Lo, int? Hi) band)
        => band.Hi is null
            ? "≥" + band.Lo.ToString(CultureInfo.InvariantCulture)
            : band.Hi.Value == band.Lo
                ? band.Lo.ToString(CultureInfo.InvariantCulture)
                : band.Lo.ToString(CultureInfo.InvariantCulture) + "–" + band.Hi.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Indicators not listed here fall back to the general spec reference, so no row is left
    /// without a citation.
    /// </summary>
    private static string CitationOf(string indicator) => indicator switch
    {
        "CC"  => "McCabe 1976, A Complexity Measure, IEEE TSE SE-2(4)",
        "COG" => "Campbell/SonarSource 2018, Cognitive Complexity",
        "NEST"=> "Harrison & Magel 1981 · Piwowarski 1982",
        "T"   => "읽기 비용 인간요인 — 설계 명세 §2.1 (PAPERS 3.4)",
        "SUBQ"=> "부질의 깊이 — 설계 명세 §2.2",
        "PRED"=> "술어 수 — 설계 명세 §2.3",
        "SET" => "집합연산 수 — 설계 명세 §2.4",
        "DEP" => "뷰 종속 깊이 — 설계 명세 §2.5 (계정 가시 범위 기준)",
        _     => "설계 명세 §4 참조",
    };

    /// <summary>해석 시 유의할 한계 각주.</summary>
    public static IReadOnlyList<string> Limitations { get; } = new[]
    {
        "SonarQube 의 순환복잡도(CC)와 다를 수 있어요 — 본 보고서는 제어흐름그래프 실측(E−N+2P)을 쓰고 식 안의 AND/OR 는 CC 에 더하지 않아요(§1.1). SonarQube 는 식 내 AND/OR 도 +1 합니다.",
        "SonarQube 의 인지복잡도(COG)와 다를 수 있어요 — 내장 SQL(DML)의 술어는 COG 에서 빼고, EXIT WHEN·CONTINUE WHEN 은 조건 분기로 +1 합니다(§1.2). 측정 기준이 달라 수치를 1:1 로 비교하지 마세요.",
        "세분(s) 해상도가 퇴화할 수 있어요 — 폭이 좁은 밴드·단일점 밴드는 세분이 {0,2} 나 0 만 나오고, 볼륨 강등(LOC>1000, 등급 +4)이 겹치면 등급 공간이 눌려 모든 축이 20단계 해상도를 주지는 않아요(§4.1).",
    };
}

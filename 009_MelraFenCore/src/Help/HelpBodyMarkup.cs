using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Help;

public sealed record HelpBlock(HelpBlockKind Kind, IReadOnlyList<string> Lines);

/// <summary>
/// 도움말 본문(help.json 의 "body")을 구조화된 블록 — 문단 · 번호 단계 · 경고류 · 코드 펜스 — 으로 풀어요.
///
/// 펜스 안쪽의 2차 파싱(단계 번호 분리 · 경고 머리글 강조)은 하지 않아요.
/// 코드는 있는 그대로 다뤄요.
/// </summary>
public static class HelpBodyMarkup
{
    public static class Markers
    {
        public const string WarningLabelKey = "Help_Markup_Warning_Label";
        public const string WarningLabelFallback = "경고";

        public const string CautionLabelKey = "Help_Markup_Caution_Label";
        public const string CautionLabelFallback = "주의";

        public const string NoteLabelKey = "Help_Markup_Note_Label";
        public const string NoteLabelFallback = "참고";

        /// <summary>
        /// 머리글 문자열 → 그 경고 블록의 종류. 한국어 · 일본어 · 영어 머리글을 담고,
        /// 일본어 머리글은 전각 콜론(U+FF1A)으로 써요.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, HelpBlockKind> Heads =
            new Dictionary<string, HelpBlockKind>(StringComparer.Ordinal)
            {
                ["경고:"] = HelpBlockKind.Warning,
                ["警告："] = HelpBlockKind.Warning,
                ["WARNING:"] = HelpBlockKind.Warning,
                ["주의:"] = HelpBlockKind.Caution,
                ["注意："] = HelpBlockKind.Caution,
                ["CAUTION:"] = HelpBlockKind.Caution,
                ["참고:"] = HelpBlockKind.Note,
                ["参考："] = HelpBlockKind.Note,
                ["NOTE:"] = HelpBlockKind.Note,
            };
    }

    /// <summary>“1. 단계” 한 줄 — 줄 맨 앞의 숫자 · 점 · 공백 · 본문.</summary>
    private static readonly Regex StepLine = new(@"^(\d+)\.\s+(.*)$", RegexOptions.Compiled);

    private const string CodeFence = "```";

    /// <summary>
    /// Only a zero-length line is blank. A line of spaces joins the surrounding run instead of
    /// separating blocks.
    /// </summary>
    private static bool IsBlank(string line)
    {
        return line.Length == 0;
    }

    public static IReadOnlyList<HelpBlock> Parse(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return Array.Empty<HelpBlock>();
        }

        // CRLF is replaced before a lone CR, so "a\r\nb" gives ["a", "b"]. Otherwise an empty line
        // would appear between them and split one paragraph in two.
        string[] lines = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        List<HelpBlock> blocks = new();
        int index = 0;

        while (index < lines.Length)
        {
            if (IsBlank(lines[index]))
            {
                index++;
                continue;
            }

            // 코드 펜스 — 닫는 펜스가 없으면 본문 끝까지 한 덩어리로 묶어요.
            if (lines[index].Trim() == CodeFence)
            {
                index++;

                List<string> code = new();
                for (; index < lines.Length && lines[index].Trim() != CodeFence; index++)
                {
                    code.Add(lines[index]);
                }

                if (index < lines.Length)
                {
                    index++;
                }

                blocks.Add(new HelpBlock(HelpBlockKind.Code, code));
                continue;
            }

            // 빈 줄이나 코드 펜스가 올 때까지 연속 줄을 한 덩어리로 모아요.
            List<string> run = new();
            // Stopping at a fence lets a code block start right after text, with no blank line
            // between.
            for (; index < lines.Length && !IsBlank(lines[index]) && lines[index].Trim() != CodeFence; index++)
            {
                run.Add(lines[index]);
            }

            // 덩어리의 첫 줄이 “숫자. ” 로 시작할 때만 단계 목록으로 봐요.
            if (run.Count > 0 && StepLine.IsMatch(run[0]))
            {
                blocks.Add(ParseSteps(run));
                continue;
            }

            // Only the first line is checked for a head, and a run that starts as a step list is
            // never checked.
            HelpBlockKind? head = MatchHead(run[0], out string remainder);
            if (head is not null)
            {
                // A head alone on its line leaves an empty first line, so "NOTE:" gives Lines[0]
                // == "".
                List<string> lines2 = new() { remainder };
                for (int i = 1; i < run.Count; i++)
                {
                    lines2.Add(run[i]);
                }

                blocks.Add(new HelpBlock(head.Value, lines2));
                continue;
            }

            blocks.Add(new HelpBlock(HelpBlockKind.Paragraph, run));
        }

        return blocks;
    }

    /// <summary>
    /// 단계 줄마다 번호를 떼어 내고, 번호 없는 이어지는 줄은 바로 앞 단계 줄에 공백 하나로 이어 붙여요.
    /// </summary>
    private static HelpBlock ParseSteps(List<string> run)
    {
        List<string> lines = new();
        foreach (string raw in run)
        {
            Match match = StepLine.Match(raw);
            if (match.Success)
            {
                // The step number is dropped, so the original numbering is not kept.
                lines.Add(match.Groups[2].Value);
                continue;
            }

            if (lines.Count > 0)
            {
                // A continuation line is trimmed and appended with one space: "1. Open" then "
                // the file" becomes "Open the file".
                lines[^1] = lines[^1] + " " + raw.Trim();
                continue;
            }

            lines.Add(raw);
        }

        return new HelpBlock(HelpBlockKind.Steps, lines);
    }

    private static HelpBlockKind? MatchHead(string firstLine, out string remainder)
    {
        foreach (KeyValuePair<string, HelpBlockKind> entry in Markers.Heads)
        {
            if (firstLine.StartsWith(entry.Key, StringComparison.Ordinal))
            {
                remainder = firstLine[entry.Key.Length..].TrimStart();
                return entry.Value;
            }
        }

        remainder = firstLine;
        return null;
    }
}

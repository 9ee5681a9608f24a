using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelraFen.Abstractions;
using MelraFen.Diagrams.Erd;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// 보고서 ERD 클릭 메시지를 모델의 엔터티로 해석하는 브리지.
/// Mermaid 문서의 엔터티 라인에서 토큰을 뽑고, 웹 메시지(ns/kind/token/owner/name/clicks)를 검사해
/// 엔터티 하나로 확정합니다.
/// </summary>
public static class ErdBridge
{
    /// <summary>메시지 네임스페이스.</summary>
    public const string Namespace = "report-erd";
    /// <summary>이 브리지가 받는 kind.</summary>
    public const string EntityKind = "entity";
    /// <summary>받아들이는 메시지 최대 길이.</summary>
    public const int MaxMessageLength = 4096;

    /// <summary>
    /// Mermaid 문서에 찍힌 엔터티 라인에서 토큰만 순서대로 뽑아요.
    /// 찾은 수가 entityCount 와 다르거나 중복되면 빈 배열.
    /// </summary>
    public static IReadOnlyList<string> TokensFromMermaid(string mermaidText, int entityCount)
    {
        // Empty text or a non-positive count returns an empty list. Read then finds no token
        // matches.
        if (string.IsNullOrEmpty(mermaidText) || entityCount <= 0) return Array.Empty<string>();
        var found = new List<string>(entityCount);
        foreach (var raw in mermaidText.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A header line needs exactly four leading spaces and must end in " {". The CR is
            // stripped first so CRLF text still matches.
            var m = EntityHeader.Match(line);
            if (!m.Success) continue;
            found.Add(m.Groups["t"].Value);
            // Header lines beyond entityCount are ignored, while too few lead to the empty result
            // below.
            if (found.Count == entityCount) break;
        }
        // 수가 맞지 않거나 중복 토큰이 있으면 잘못 연결되지 않도록 빈 배열을 돌려줘요.
        if (found.Count != entityCount || found.Distinct(StringComparer.Ordinal).Count() != found.Count)
            return Array.Empty<string>();
        return found;
    }

    /// <summary>
    /// 메시지 한 건을 채점해요. ns=report-erd, kind=entity 만 받고,
    /// token 과 owner/name 이 가리키는 엔터티가 모델에 있고 서로 같을 때만 Accepted 입니다.
    /// </summary>
    public static ErdBridgeHit Read(
        string? webMessageJson,
        IReadOnlyList<string> tokens,
        ErdModel? model,
        IEnumerable<ObjectName> picked)
    {
        // Length is checked before parsing, which bounds parse cost. Blank or oversized input
        // reports NotJson with Clicks 0.
        if (string.IsNullOrWhiteSpace(webMessageJson) || webMessageJson.Length > MaxMessageLength)
            return new(ErdBridgeStatus.NotJson, null, 0, false);

        JsonDocument doc;
        try { doc = JsonDocument.Parse(webMessageJson); }
        catch (JsonException) { return new(ErdBridgeStatus.NotJson, null, 0, false); }

        // Nothing returned refers to the JsonDocument, so disposing it here leaves the result
        // intact.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new(ErdBridgeStatus.NotJson, null, 0, false);

            if (!string.Equals(Str(root, "ns"), Namespace, StringComparison.Ordinal))
                return new(ErdBridgeStatus.WrongNamespace, null, 0, false);
            if (!string.Equals(Str(root, "kind"), EntityKind, StringComparison.Ordinal))
                return new(ErdBridgeStatus.UnknownKind, null, 0, false);

            // clicks 가 2 이상이면 2, 그 외(미전송 포함)는 1.
            var clicks = root.TryGetProperty("clicks", out var c) && c.ValueKind == JsonValueKind.Number
                         && c.TryGetInt32(out var cv) && cv >= 2 ? 2 : 1;
            var entities = model?.Entities ?? Array.Empty<ErdEntity>();

            ErdEntity? byToken = null;
            var token = Str(root, "token");
            if (token is not null)
            {
                var list = tokens ?? Array.Empty<string>();
                var at = -1;
                for (var i = 0; i < list.Count; i++)
                    if (string.Equals(list[i], token, StringComparison.Ordinal)) { at = i; break; }
                // A token's position in tokens is taken as the index into model.Entities. Both
                // lists must be in the same order.
                if (at < 0 || at >= entities.Count)
                    return new(ErdBridgeStatus.NotInModel, null, clicks, false);
                byToken = entities[at];
            }

            ErdEntity? byName = null;
            var owner = Str(root, "owner");
            var name = Str(root, "name");
            // Owner and name are compared ordinally as a pair. An absent field is null and matches
            // only an entity whose field is also null.
            if (owner is not null || name is not null)
            {
                byName = entities.FirstOrDefault(e =>
                    string.Equals(e.Owner, owner, StringComparison.Ordinal)
                    && string.Equals(e.Name, name, StringComparison.Ordinal));
                if (byName is null) return new(ErdBridgeStatus.NotInModel, null, clicks, false);
            }

            // When both a token and a name are sent, they must resolve to the same entity
            // instance.
            if (byToken is not null && byName is not null && !ReferenceEquals(byToken, byName))
                return new(ErdBridgeStatus.NotInModel, null, clicks, false);

            var entity = byToken ?? byName;
            // A message with neither a token nor owner/name is rejected.
            if (entity is null) return new(ErdBridgeStatus.NotInModel, null, clicks, false);

            // Schema is compared with Owner case-sensitively. A null picked list always gives
            // InPicked false.
            var inPicked = (picked ?? Array.Empty<ObjectName>()).Any(p =>
                string.Equals(p.Schema, entity.Owner, StringComparison.Ordinal)
                && string.Equals(p.Name, entity.Name, StringComparison.Ordinal));
            return new(ErdBridgeStatus.Accepted, entity, clicks, inPicked);
        }
    }

    /// <summary>Object 속성의 문자열만 받아요. 없거나 문자열이 아니면 null.</summary>
    private static string? Str(JsonElement root, string property)
        => !root.TryGetProperty(property, out var p) || p.ValueKind != JsonValueKind.String ? null : p.GetString();

    /// <summary>
    /// Mermaid 엔터티 라인: 4칸 들여쓰기 + ID + 선택적 ["별칭"] + " {".
    /// </summary>
    private static readonly Regex EntityHeader = new(
        @"^ {4}(?<t>[^\s\[\{""]+)(?:\[""[^""]*""\])? \{$", RegexOptions.CultureInvariant);
}

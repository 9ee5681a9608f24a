using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

namespace MelraFen.UI.Controllers;

/// <summary>
/// Id 기반 도구 카탈로그 — 각 도구는 <see cref="ToolDescriptor"/>(불변 서술자) 한 장으로
/// 자신이 어떻게 열릴지를 선언하고, 카탈로그는 Id 로 서술자를 찾아 <see cref="ToolWindowLauncher"/>로 열어요.
/// 세션이 필요한 도구는 런처의 세션 경로(세션 확인·기능 확인)로, 독립 도구는 플레인 경로로 가요.
/// </summary>
public sealed class ToolCatalog
{
    // 키 비교는 대소문자를 구분하는 서수(ordinal) 비교예요.
    private readonly Dictionary<string, ToolDescriptor> _byId = new(StringComparer.Ordinal);

    /// <summary>등록된 도구 개수예요.</summary>
    public int Count => _byId.Count;

    /// <summary>
    /// 서술자 하나를 카탈로그에 등록해요(체이닝 가능한 빌더). 같은 Id 가 이미 있으면 예외 —
    /// 조용히 덮지 않고, 도구를 두 번 등록한 실수를 바로 알려요. null 서술자도 거절해요.
    /// </summary>
    public ToolCatalog Register(ToolDescriptor descriptor)
    {
        // Null is rejected first so a null descriptor fails here instead of on descriptor.Id.
        ArgumentNullException.ThrowIfNull(descriptor);
        // TryAdd leaves the existing entry untouched on a duplicate, so a failed Register changes
        // nothing. Ids that differ only by case are separate tools: "Sql" and "sql" both register.
        if (!_byId.TryAdd(descriptor.Id, descriptor))
        {
            throw new ArgumentException($"이미 등록된 도구 Id 예요: '{descriptor.Id}'. 같은 도구를 두 번 등록하지 마세요.", nameof(descriptor));
        }
        return this;
    }

    /// <summary>
    /// Id 로 서술자를 찾아요(없으면 false). null Id 는 항상 미등록으로 취급해요.
    /// </summary>
    public bool TryGet(string id, [NotNullWhen(true)] out ToolDescriptor? descriptor)
    {
        // Dictionary lookups throw on a null key, so null is answered here as "not registered".
        if (id is null)
        {
            descriptor = null;
            return false;
        }
        return _byId.TryGetValue(id, out descriptor);
    }

    /// <summary>Id 가 등록돼 있는지예요 — <see cref="TryGet"/>과 같은 미등록 규칙(null Id 는 false).</summary>
    public bool Contains(string id) => id is not null && _byId.ContainsKey(id);

    /// <summary>
    /// 등록된 서술자 전부(Id 순)예요. 스냅숏이라 이후 등록은 반영 안 돼요.
    /// 정렬은 <see cref="StringComparer.Ordinal"/>로 해 키 비교 규칙과 일치해요.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> All =>
        [.. _byId.Values.OrderBy(static d => d.Id, StringComparer.Ordinal)];

    /// <summary>
    /// Id 로 도구를 열어요 — 서술자가 런처의 알맞은 열기 경로로 위임해요.
    /// </summary>
    /// <exception cref="KeyNotFoundException">미등록 Id 예요.</exception>
    public Window Open(string id, ToolWindowLauncher launcher)
    {
        // The id is checked before the launcher, so an unknown id reports KeyNotFoundException
        // even when the launcher is also null.
        if (!TryGet(id, out var descriptor))
        {
            throw new KeyNotFoundException($"등록되지 않은 도구 Id 예요: '{id}'. 카탈로그에 서술자를 먼저 등록하세요.");
        }
        ArgumentNullException.ThrowIfNull(launcher);
        return descriptor.Open(launcher);
    }
}

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MelraFen.Abstractions;

namespace MelraFen.Core.Providers;

/// <summary>
/// 프로바이더 조회 지점을 한 곳 남겨, 잘못된 벤더로 쿼리하는 실수를 줄인다.
/// 프로바이더는 공유되므로 상태를 들지 않아야 한다 — 베이스 클래스도 상속자에게 같은 제약을 건다.
/// </summary>
public sealed class DbProviderRegistry : IDbProviderRegistry
{
    /// <summary>
    /// One lock guards both collections, which must change together so All, Get and TryGet agree.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keeps registration order for All; the dictionary gives no order guarantee.
    /// </summary>
    private readonly List<IDbProvider> _order = [];
    private readonly Dictionary<DbProviderId, IDbProvider> _byId = [];

    /// <summary>
    /// 이 목록은 공유 상태라 반드시 <see cref="DefaultGate"/> 잠금 안에서만 읽고 쓴다. 잠금 없이는 방금 등록한 프로바이더가
    /// 보이지 않거나 열거 도중 목록이 바뀔 수 있다.
    /// </summary>
    private static readonly object DefaultGate = new();
    private static readonly List<IDbProvider> DefaultRegistrations = [];

    /// <summary>
    /// 프로바이더를 기본 목록에 등록한다.
    ///
    /// <para>
    /// 같은 프로바이더(같은 인스턴스)가 다시 들어오면 새로 붙이지 않고 <c>false</c> 를 돌려준다. 등록이 여러 번 불려도
    /// 대가가 없게 하기 위해서다.
    ///
    /// 서로 다른 인스턴스가 같은 <see cref="IDbProvider.Id"/> 로 들어오는 것은 다르다 — 그쪽은 어느 쪽을 쓸지 조용히 정할 수 없으니 막는다.
    /// </para>
    /// </summary>
    public static bool RegisterDefault(IDbProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        if (provider.Id == DbProviderId.Unknown)
        {
            // 조회 쪽이 Unknown 을 막는 것과 짝을 맞춰, 등록 단계에서도 막는다.
            throw new ArgumentException(
                "DbProviderId.Unknown 으로는 등록할 수 없어요. '모름' 에 프로바이더가 붙으면, " +
                "벤더를 못 정한 접속 정보가 조용히 그 프로바이더로 굴러가요.",
                nameof(provider));
        }

        lock (DefaultGate)
        {
            // The default list has no index, so a duplicate Id is found by a linear scan inside
            // the lock.
            foreach (var existing in DefaultRegistrations)
            {
                if (existing.Id != provider.Id)
                    continue;

                if (ReferenceEquals(existing, provider))
                    return false;

                throw new InvalidOperationException(
                    $"{provider.Id} 프로바이더가 이미 다른 인스턴스로 등록돼 있어요. " +
                    "조용히 덮어쓰면 나중에 등록한 쪽이 이기는데, 등록 순서는 코드를 읽어서 알기 어려워요.");
            }

            DefaultRegistrations.Add(provider);
            return true;
        }
    }

    /// <summary>
    /// Unknown returns false without taking the lock. The first match is the only one, because
    /// RegisterDefault allows one instance per Id.
    /// </summary>
    public static bool TryGetDefault(DbProviderId id, [NotNullWhen(true)] out IDbProvider? provider)
    {
        if (id != DbProviderId.Unknown)
        {
            lock (DefaultGate)
            {
                foreach (var candidate in DefaultRegistrations)
                {
                    if (candidate.Id == id)
                    {
                        provider = candidate;
                        return true;
                    }
                }
            }
        }

        provider = null;
        return false;
    }

    /// <summary>
    /// 기본 목록으로 새 레지스트리를 만든다. <see cref="RegisterDefault"/> 가 잠금 안에서 목록을 바꾸므로,
    /// 열거도 같은 잠금 안에서 한다.
    /// </summary>
    public static DbProviderRegistry CreateDefault()
    {
        var registry = new DbProviderRegistry();
        // Register takes _gate while DefaultGate is held, so the lock order here is DefaultGate,
        // then _gate. The default list is unique per Id and holds no Unknown, so Register does not
        // throw here.
        lock (DefaultGate)
        {
            foreach (var provider in DefaultRegistrations)
                registry.Register(provider);
        }
        return registry;
    }

    public void Register(IDbProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (provider.Id == DbProviderId.Unknown)
        {
            // '모름'에 프로바이더가 붙으면 벤더를 못 정한 접속 정보가 그 프로바이더의 문법으로 나간다. 진입 자체를 막아 둔다.
            throw new ArgumentException(
                "DbProviderId.Unknown 으로는 등록할 수 없어요. '모름' 에 프로바이더가 붙으면, " +
                "벤더를 못 정한 접속 정보가 조용히 그 프로바이더로 굴러가요.",
                nameof(provider));
        }
        lock (_gate)
        {
            // Unlike RegisterDefault, this also throws when the very same instance is registered
            // twice.
            if (_byId.ContainsKey(provider.Id))
            {
                // 조용히 덮어쓰면 나중에 등록한 모듈이 이기는데, 등록 순서는 코드를 읽어서 알아내기 어렵다.
                throw new InvalidOperationException(
                    $"{provider.Id} 프로바이더가 이미 등록돼 있어요. " +
                    "조용히 덮어쓰면 나중에 등록한 쪽이 이기는데, 등록 순서는 코드를 읽어서 알기 어려워요.");
            }

            _byId.Add(provider.Id, provider);
            _order.Add(provider);
        }
    }

    public IDbProvider Get(DbProviderId id)
    {
        if (TryGet(id, out var provider))
            return provider;

        // TryGet always misses Unknown because Register refuses it, so Unknown always ends here
        // with its own message.
        if (id == DbProviderId.Unknown)
        {
            // '모름'은 프로바이더 이름이 아니다. 벤더가 비어 있는 접속 정보에 아무 프로바이더나 돌려주면
            // 연결·세션·메타데이터가 전부 어긋난 채 조용히 굴러간다.
            throw new NotSupportedException(
                $"어느 DB 제품인지 정해지지 않았어요(DbProviderId.Unknown). " +
                $"여기서 아무 프로바이더나 대신 돌려주면, 저장된 접속 정보에 벤더 칸이 비어 있는 것만으로 다른 제품에 엉뚱한 드라이버와 문법이 나가요.");
        }

        throw new NotSupportedException(
            $"{id} 프로바이더는 등록되지 않았어요. " +
            $"여기서 다른 제품의 프로바이더를 대신 돌려주면 연결은 되는데 세션·방언·메타데이터가 전부 어긋난 채 조용히 굴러가요.");
    }

    public bool TryGet(DbProviderId id, [NotNullWhen(true)] out IDbProvider? provider)
    {
        lock (_gate)
            return _byId.TryGetValue(id, out provider!);
    }

    public IReadOnlyList<IDbProvider> All
    {
        get
        {
            // Returns a copy, so callers can enumerate while other threads register.
            lock (_gate)
                return [.. _order];
        }
    }
}

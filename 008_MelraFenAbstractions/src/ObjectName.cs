namespace MelraFen.Abstractions;

/// <summary>DB 객체 이름이다. 스키마가 없을 수도 있다는 사실을 타입으로 드러낸다.</summary>
/// <param name="Catalog">이름의 맨 앞 부분이다. 3파트 이름이 들어오면 여기에 담고, 없으면 <see langword="null"/>이다.</param>
/// <param name="Schema">스키마 이름이다. 없으면 <see langword="null"/>이다.</param>
/// <param name="Name">객체 이름이다.</param>
public readonly record struct ObjectName(string? Catalog, string? Schema, string Name)
{
    /// <summary>카탈로그 없이 스키마와 이름만으로 만든다. 평범한 <c>스키마.객체</c> 표기가 이 경우다.</summary>
    public ObjectName(string? schema, string name) : this(Catalog: null, schema, name) { }

    /// <summary>스키마 없이 이름만으로 만든다.</summary>
    public ObjectName(string name) : this(Catalog: null, Schema: null, name) { }

    /// <summary>이 이름에 스키마가 있으면 <see langword="true"/>다.</summary>
    public bool HasSchema => !string.IsNullOrWhiteSpace(Schema);

    /// <summary>이 이름에 카탈로그가 있으면 <see langword="true"/>다.</summary>
    public bool HasCatalog => !string.IsNullOrWhiteSpace(Catalog);

    /// <summary>점으로 이은 짧은 표기다.</summary>
    public override string ToString() => HasCatalog
        ? $"{Catalog}.{Schema}.{Name}"
        : HasSchema ? $"{Schema}.{Name}" : Name;
}

namespace MelraFen.Abstractions;

/// <summary>
/// 권한 판정의 대상. 전역, 스키마 단위, 테이블 단위 중 하나를 가리킨다.
/// </summary>
/// <param name="Privilege">묻는 권한 이름.</param>
/// <param name="Schema">대상 스키마. 전역 권한이면 null.</param>
/// <param name="Table">대상 테이블. 테이블 단위가 아니면 null.</param>
public sealed record PrivilegeTarget(string Privilege, string? Schema = null, string? Table = null)
{
    /// <summary>전역 권한.</summary>
    public static PrivilegeTarget Global(string privilege) => new(privilege, null, null);

    /// <summary>스키마 단위 권한.</summary>
    public static PrivilegeTarget OnSchema(string privilege, string schema) => new(privilege, schema, null);

    /// <summary>테이블 단위 권한.</summary>
    public static PrivilegeTarget OnTable(string privilege, string schema, string table) => new(privilege, schema, table);

    /// <summary>판정할 수 있는 모양인지 확인하고 자기 자신을 돌려준다.</summary>
    public PrivilegeTarget Validated()
    {
        // A whitespace-only privilege name is rejected the same way as null or empty.
        if (string.IsNullOrWhiteSpace(Privilege))
        {
            throw new ArgumentException(
                "권한 이름이 비어 있어요. 무엇을 묻는지 없이는 판정할 수 없어요.",
                nameof(Privilege));
        }
        // A table without a schema is refused, because the implementation would otherwise fall
        // back to the connection's default schema and answer for another owner's table. A schema
        // without a table is still allowed as a schema-level target.
        if (Table is not null && string.IsNullOrWhiteSpace(Schema))
        {
            throw new ArgumentException(
                "테이블 '" + Table + "' 만 주고 스키마를 안 줬어요. 어느 스키마인지 모르면 구현체가 접속 기본 DB 로 넘겨짚게 되고, 그 순간 남의 스키마를 물은 답이 돌아와요.",
                nameof(Schema));
        }
        return this;
    }
}

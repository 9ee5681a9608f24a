/*
 * Maps Oracle column type names to Java type names and to iBATIS JDBC type names, and converts
 * underscore-separated column names to camelCase or PascalCase. Both type maps upper-case the
 * input with the invariant culture, so lowercase type names still match. NUMBER is resolved by
 * scale first and then by precision. ToPascalCase is built on ToCamelCase.
 */
namespace MelraFen.Core.CodeGen;

public static class OracleTypeMapper
{
    public static string ToJavaType(string oracleType, int? precision, int? scale)
    {
        return oracleType.ToUpperInvariant() switch
        {
            "VARCHAR2" or "VARCHAR" or "CHAR" or "CLOB" or
            "NVARCHAR2" or "NCHAR" or "NCLOB"               => "String",
            "NUMBER" when scale > 0                          => "BigDecimal",
            "NUMBER" when precision <= 9                     => "Integer",
            "NUMBER" when precision <= 18                    => "Long",
            "NUMBER"                                         => "BigDecimal",
            "SMALLINT" or "INTEGER" or "INT"                 => "Integer",
            "FLOAT" or "BINARY_FLOAT"                        => "Float",
            "BINARY_DOUBLE" or "DOUBLE PRECISION"            => "Double",
            "DATE"                                           => "LocalDate",
            "TIMESTAMP"                                      => "LocalDateTime",
            "TIMESTAMP WITH TIME ZONE" or
            "TIMESTAMP WITH LOCAL TIME ZONE"                 => "OffsetDateTime",
            "LONG RAW" or "BLOB" or "RAW"                    => "byte[]",
            "XMLTYPE"                                        => "String",
            _                                                => "Object",
        };
    }

    /// <summary>
    /// This overload passes null precision and scale, so every NUMBER maps to NUMERIC.
    /// </summary>
    public static string ToIBatisJdbcType(string oracleType)
        => ToIBatisJdbcType(oracleType, null, null);

    public static string ToIBatisJdbcType(string oracleType, int? precision, int? scale)
    {
        return oracleType.ToUpperInvariant() switch
        {
            "VARCHAR2" or "VARCHAR"  => "VARCHAR",
            "CHAR"                   => "CHAR",
            "NVARCHAR2"              => "NVARCHAR",
            "NCHAR"                  => "NCHAR",
            // NUMBER: scale 기반 → DECIMAL, precision 기반 → 축소형
            "NUMBER" when scale > 0      => "DECIMAL",
            "NUMBER" when precision <= 9 => "INTEGER",
            "NUMBER" when precision <= 18=> "BIGINT",
            "NUMBER"                     => "NUMERIC",
            "SMALLINT" or "INTEGER" or "INT" => "INTEGER",
            "FLOAT" or "BINARY_FLOAT"    => "FLOAT",
            "BINARY_DOUBLE" or "DOUBLE PRECISION" => "DOUBLE",
            "DATE"                       => "DATE",
            "TIMESTAMP"                  => "TIMESTAMP",
            "CLOB" or "NCLOB"            => "CLOB",
            "BLOB"                       => "BLOB",
            _                            => "VARCHAR",
        };
    }

    public static string ToCamelCase(string columnName)
    {
        // "USER_ID" splits into "user" and "id", which gives "userId". Empty parts from doubled or
        // trailing underscores add nothing.
        var parts = columnName.ToLower().Split('_');
        return parts[0] + string.Concat(parts.Skip(1).Select(p =>
            p.Length > 0 ? char.ToUpper(p[0]) + p[1..] : ""));
    }

    public static string ToPascalCase(string name)
    {
        var camel = ToCamelCase(name);
        // Upper-cases only the first character of the camelCase form, so "USER_ID" becomes
        // "UserId". An empty camel string is returned unchanged.
        return camel.Length > 0 ? char.ToUpper(camel[0]) + camel[1..] : camel;
    }
}

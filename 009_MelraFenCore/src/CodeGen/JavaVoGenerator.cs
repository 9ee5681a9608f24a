/*
 * Turns a list of column descriptions into source text for a Java class or a Kotlin data class,
 * returned as one string. Generate and GenerateFromSql both feed BuildJavaClass and differ only in
 * how the class name is chosen and whether a table name is known, while GenerateKotlin writes its
 * output on its own. Each column's Oracle type goes through OracleTypeMapper.ToJavaType, and the
 * Kotlin path maps that Java type name on through ToKotlinType. JavaVoOptions decides which
 * Lombok, JPA and builder pieces appear, and PackageName is written verbatim into the package
 * line. Column comments are cleaned by CommentTextSanitizer before they reach doc comments, and
 * the column name is used when a comment is empty.
 */
using System.Text;
using MelraFen.Core.Models;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// 테이블/SQL 컬럼 정보로 Java VO(POJO) 또는 Kotlin data class 코드 생성
/// </summary>
public class JavaVoGenerator
{
    public string Generate(string tableName, List<ColumnInfo> columns, JavaVoOptions options)
    {
        // The class name is the table name in PascalCase plus Vo, which is the same derivation
        // MyBatisGenerator uses for its resultMap type and mapper imports, so output for the same
        // table name refers to the same class.
        var className = OracleTypeMapper.ToPascalCase(tableName) + "Vo";
        return BuildJavaClass(className, tableName, columns, options, $"TABLE: {tableName}");
    }

    public string GenerateFromSql(string className, List<ColumnInfo> columns, JavaVoOptions options, string? sourceSql = null)
    {
        // The caller's class name is used as given rather than derived from a table.
        return BuildJavaClass(className, null, columns, options, sourceSql != null ? "SQL Query" : null);
    }

    /// <summary>
    /// Nullable properties default to null. A non-null property has no default and must be passed
    /// to the constructor.
    /// </summary>
    public string GenerateKotlin(string tableName, List<ColumnInfo> columns, JavaVoOptions options)
    {
        var className = OracleTypeMapper.ToPascalCase(tableName) + "Dto";
        var sb = new StringBuilder();

        sb.AppendLine($"package {options.PackageName}");
        sb.AppendLine();

        // The mapped Java type names are collected into a set, so each import line is written at
        // most once however many columns share a type.
        var imports = RequiredKotlinImports(columns.Select(c => OracleTypeMapper.ToJavaType(c.DataType, c.DataPrecision, c.DataScale)).ToHashSet());
        foreach (var imp in imports) sb.AppendLine(imp);

        sb.AppendLine();

        // The JPA import sits after the other imports, and @Entity goes straight above the class
        // header. As in the Java path, @Id goes on the first property.
        if (options.UseJpa)
        {
            sb.AppendLine("import jakarta.persistence.*");
            sb.AppendLine();
            sb.AppendLine("@Entity");
            sb.AppendLine($"@Table(name = \"{tableName.ToUpper()}\")");
        }

        sb.AppendLine($"data class {className}(");

        var props = new List<string>();
        foreach (var col in columns)
        {
            // The type is mapped twice, from the Oracle type to a Java type name and then to
            // Kotlin. For example, Integer becomes Int, BigDecimal becomes the fully qualified
            // java.math.BigDecimal, and any name missing from ToKotlinType's table becomes String.
            var kotlinType = ToKotlinType(OracleTypeMapper.ToJavaType(col.DataType, col.DataPrecision, col.DataScale));
            var propName = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var nullable = col.Nullable ? "?" : "";
            // Nullable columns get a ? type and a null default, so callers may leave them out.
            // Non-nullable ones get neither. A nullable Integer column therefore yields a property
            // shaped like val x: Int? = null.
            var defaultValue = col.Nullable ? " = null" : "";
            var idAnnotation = options.UseJpa && props.Count == 0 ? "@Id\n    " : "";
            var cmt = CommentTextSanitizer.Normalize(col.Comment);
            var cmtBlock = CommentTextSanitizer.ForJavaBlockComment(string.IsNullOrEmpty(cmt) ? col.ColumnName : cmt);
            // With JPA each property carries @Column with the original column name, and the
            // four-space indent after each embedded newline keeps val aligned under the
            // annotations. Without JPA the property line is only indented.
            var annotation = options.UseJpa ? $"    {idAnnotation}@Column(name = \"{col.ColumnName}\")\n    " : "    ";
            props.Add($"    /** {cmtBlock} */\n{annotation}val {propName}: {kotlinType}{nullable}{defaultValue}");
        }

        // Joining with a comma and a blank line puts commas only between constructor parameters,
        // so the last one has none. An empty column list gives an empty parameter list.
        sb.AppendLine(string.Join(",\n\n", props));
        sb.AppendLine(")");

        return sb.ToString();
    }

    /// <summary>
    /// Output is written in a fixed order: package, imports, class annotations, fields, then either
    /// nothing more (Lombok) or accessors plus an optional hand-written builder. Imports must be
    /// complete before the class header is written.
    /// </summary>
    private static string BuildJavaClass(string className, string? tableName,
        List<ColumnInfo> columns, JavaVoOptions options, string? sourceNote)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"package {options.PackageName};");
        sb.AppendLine();

        // 필요한 import 수집
        var javaTypes = columns
            .Select(c => OracleTypeMapper.ToJavaType(c.DataType, c.DataPrecision, c.DataScale))
            .ToHashSet();

        // Only these four type names trigger an import. Any other name returned by ToJavaType is
        // written into the class without one.
        if (javaTypes.Contains("BigDecimal")) sb.AppendLine("import java.math.BigDecimal;");
        if (javaTypes.Contains("LocalDate")) sb.AppendLine("import java.time.LocalDate;");
        if (javaTypes.Contains("LocalDateTime")) sb.AppendLine("import java.time.LocalDateTime;");
        if (javaTypes.Contains("OffsetDateTime")) sb.AppendLine("import java.time.OffsetDateTime;");

        if (options.UseLombok)
        {
            sb.AppendLine("import lombok.Data;");
            sb.AppendLine("import lombok.NoArgsConstructor;");
            sb.AppendLine("import lombok.AllArgsConstructor;");
            // @Builder comes only with Lombok. Without Lombok, UseBuilder instead produces the
            // nested Builder class further down.
            if (options.UseBuilder) sb.AppendLine("import lombok.Builder;");
        }

        if (options.UseJpa)
        {
            sb.AppendLine("import jakarta.persistence.Column;");
            sb.AppendLine("import jakarta.persistence.Entity;");
            sb.AppendLine("import jakarta.persistence.Id;");
            sb.AppendLine("import jakarta.persistence.Table;");
        }

        sb.AppendLine();

        if (options.UseLombok)
        {
            sb.AppendLine("@Data");
            sb.AppendLine("@NoArgsConstructor");
            sb.AppendLine("@AllArgsConstructor");
            if (options.UseBuilder) sb.AppendLine("@Builder");
        }

        // GenerateFromSql passes a null table name, so it never gets @Entity or @Table here, even
        // with UseJpa. It still gets @Id and @Column on the fields below.
        if (options.UseJpa && tableName != null)
        {
            sb.AppendLine("@Entity");
            sb.AppendLine($"@Table(name = \"{tableName.ToUpper()}\")");
        }

        sb.AppendLine($"public class {className} {{");
        sb.AppendLine();

        // isFirst puts @Id on the first column in list order, not on a detected key column. It
        // only flips inside the UseJpa branch.
        var isFirst = true;
        foreach (var col in columns)
        {
            var javaType = OracleTypeMapper.ToJavaType(col.DataType, col.DataPrecision, col.DataScale);
            var propName = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var nullableNote = col.Nullable ? "" : " NOT NULL";
            var cmt = CommentTextSanitizer.Normalize(col.Comment);
            var cmtBlock = CommentTextSanitizer.ForJavaBlockComment(string.IsNullOrEmpty(cmt) ? col.ColumnName : cmt);

            sb.AppendLine($"    /** {cmtBlock}{FormatLength(col)}{nullableNote} */");
            if (options.UseJpa)
            {
                if (isFirst)
                {
                    sb.AppendLine("    @Id");
                    isFirst = false;
                }
                sb.AppendLine($"    @Column(name = \"{col.ColumnName}\")");
            }
            sb.AppendLine($"    private {javaType} {propName};");
            sb.AppendLine();
        }

        // getter/setter (Lombok 미사용 시)
        if (!options.UseLombok)
        {
            foreach (var col in columns)
            {
                var javaType = OracleTypeMapper.ToJavaType(col.DataType, col.DataPrecision, col.DataScale);
                var propName = OracleTypeMapper.ToCamelCase(col.ColumnName);
                var setter = OracleTypeMapper.ToPascalCase(col.ColumnName);

                sb.AppendLine($"    public {javaType} get{setter}() {{ return {propName}; }}");
                sb.AppendLine($"    public void set{setter}({javaType} {propName}) {{ this.{propName} = {propName}; }}");
                sb.AppendLine();
            }

            // Builder 패턴 (Lombok 미사용 시)
            if (options.UseBuilder)
            {
                sb.AppendLine($"    public static Builder builder() {{ return new Builder(); }}");
                sb.AppendLine();
                // The builder mirrors every field and has one fluent method per property, named
                // after the field. build() creates an instance through the implicit no-argument
                // constructor, which exists because no constructor is written, and assigns the
                // outer class's private fields directly, which a nested class may do.
                sb.AppendLine($"    public static class Builder {{");
                foreach (var col in columns)
                {
                    var javaType = OracleTypeMapper.ToJavaType(col.DataType, col.DataPrecision, col.DataScale);
                    var propName = OracleTypeMapper.ToCamelCase(col.ColumnName);
                    sb.AppendLine($"        private {javaType} {propName};");
                }
                sb.AppendLine();
                foreach (var col in columns)
                {
                    var javaType = OracleTypeMapper.ToJavaType(col.DataType, col.DataPrecision, col.DataScale);
                    var propName = OracleTypeMapper.ToCamelCase(col.ColumnName);
                    var setter = OracleTypeMapper.ToPascalCase(col.ColumnName);
                    sb.AppendLine($"        public Builder {propName}({javaType} {propName}) {{ this.{propName} = {propName}; return this; }}");
                }
                sb.AppendLine();
                sb.AppendLine($"        public {className} build() {{");
                sb.AppendLine($"            {className} o = new {className}();");
                foreach (var col in columns)
                {
                    var propName = OracleTypeMapper.ToCamelCase(col.ColumnName);
                    sb.AppendLine($"            o.{propName} = this.{propName};");
                }
                sb.AppendLine($"            return o;");
                sb.AppendLine($"        }}");
                sb.AppendLine($"    }}");
                sb.AppendLine();
            }
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Precision with scale takes priority over precision alone, which takes priority over length.
    /// Precision 10 with no scale gives (10), length 50 alone gives (50), and with none of the
    /// three the comment carries no size.
    /// </summary>
    private static string FormatLength(ColumnInfo col)
    {
        if (col.DataPrecision != null && col.DataScale != null)
            return $"({col.DataPrecision},{col.DataScale})";
        if (col.DataPrecision != null)
            return $"({col.DataPrecision})";
        if (col.DataLength != null)
            return $"({col.DataLength})";
        return "";
    }

    /// <summary>
    /// Any Java name outside this table, including String itself, falls through to String.
    /// </summary>
    private static string ToKotlinType(string javaType) => javaType switch
    {
        "BigDecimal" => "java.math.BigDecimal",
        "LocalDate" => "java.time.LocalDate",
        "LocalDateTime" => "java.time.LocalDateTime",
        "OffsetDateTime" => "java.time.OffsetDateTime",
        "Long" => "Long",
        "Integer" => "Int",
        "Float" => "Float",
        "Double" => "Double",
        "Boolean" => "Boolean",
        "byte[]" => "ByteArray",
        _ => "String"
    };

    /// <summary>
    /// Only three types produce imports here, and the property types are already written fully
    /// qualified by ToKotlinType.
    /// </summary>
    private static IEnumerable<string> RequiredKotlinImports(IEnumerable<string> javaTypes)
    {
        var set = javaTypes.ToHashSet();
        if (set.Contains("BigDecimal")) yield return "import java.math.BigDecimal";
        if (set.Contains("LocalDate")) yield return "import java.time.LocalDate";
        if (set.Contains("LocalDateTime")) yield return "import java.time.LocalDateTime";
    }
}

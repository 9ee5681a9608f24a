/*
 * Builds Java, Kotlin, MyBatis and iBATIS source text from a single SELECT statement.
 * GenerateAsync first resolves the result columns through ResolveColumnsAsync. That method runs a
 * zero-row probe through the optional Oracle session and reads the column types from the returned
 * DataTable; if there is no session, or the probe fails, it falls back to SqlSelectParser.
 * Comments are then attached either by position or by alias. The same column list feeds every
 * generator, so property names, jdbcType values and comment labels agree across all outputs. Type
 * names pass through a chain of string maps: CLR type to Java type, Java type to JDBC type, and
 * JDBC type to Oracle type.
 */
using System.Data;
using System.Text;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.CodeGen
{
    /// <summary>
    /// SQL を入力に DTO 用 VO/Bean を生成する。
    /// Oracle に接続できれば ROWNUM probe で実カラムを取得、接続不可ならパーサで推定。
    /// </summary>
    public class SqlBasedCodeGenService
    {
        /// <summary>
        /// Optional database session; when it is null, column resolution never touches a database
        /// and always uses the parser.
        /// </summary>
        private readonly IOracleSession? _session;

        /// <summary>
        /// The session defaults to null, so the service also works with no database connection.
        /// </summary>
        public SqlBasedCodeGenService(IOracleSession? session = null)
        {
            _session = session;
        }

        /// <summary>
        /// SQL からコード生成。
        /// columnComments は列エイリアス→コメントの辞書。
        /// commentByOrdinal は <see cref="SqlCommentExtractor.ExtractByOrdinal"/> による描画順インデックス済みコメント。
        /// </summary>
        public async Task<SqlCodeGenResult> GenerateAsync(
            string sql, string className, string packageName = "com.example",
            CodeGenStyle style = CodeGenStyle.Lombok,
            CdataStyle cdataStyle = CdataStyle.Span,
            IReadOnlyDictionary<string, string>? columnComments = null,
            IReadOnlyList<string?>? commentByOrdinal = null)
        {
            // Either the probe path or the parser path yields the column list, in the order of the
            // select list, and that order is what positional comments are matched against.
            var columns = await ResolveColumnsAsync(sql);

            // ordinal 由来のコメントが優先。列数が一致しない場合だけ
            // エイリアス辞書にフォールバックする（列数崩れへの安全弁）。
            if (commentByOrdinal is { Count: > 0 } && commentByOrdinal.Count != columns.Count)
                commentByOrdinal = null;

            // Once the positional list passes the count check, it replaces comments for every
            // column and the alias dictionary is ignored completely. A null entry becomes an empty
            // string, for example ["ID", null] gives the second column no comment.
            if (commentByOrdinal is { Count: > 0 })
            {
                // Comment is an init-only property, so each column is copied with `with` rather
                // than changed in place.
                columns = columns.Select((c, i) => c with
                {
                    Comment = commentByOrdinal[i] ?? string.Empty
                }).ToList();
            }
            else if (columnComments is { Count: > 0 })
            {
                // Aliases that are missing from the dictionary keep whatever comment they already
                // had, which is empty for freshly resolved columns.
                columns = columns.Select(c =>
                    columnComments.TryGetValue(c.Alias, out var cmt) ? c with { Comment = cmt ?? string.Empty } : c
                ).ToList();
            }

            // Java VO
            var javaGen = new JavaVoGenerator();
            // CodeGenStyle is tested flag by flag, so a combined value can turn on Lombok, Builder
            // and JPA output together.
            var javaOpts = new JavaVoOptions
            {
                PackageName = packageName,
                UseLombok = style.HasFlag(CodeGenStyle.Lombok),
                UseBuilder = style.HasFlag(CodeGenStyle.Builder),
                UseJpa = style.HasFlag(CodeGenStyle.Jpa)
            };
            // JavaVoGenerator expects Oracle type names, so each JDBC type is mapped back, for
            // example NUMERIC becomes NUMBER and VARCHAR becomes VARCHAR2. Every column is marked
            // nullable, because the query result says nothing about nullability.
            var colInfos = columns.Select(c => new ColumnInfo
            {
                ColumnName = c.Alias,
                DataType = OracleJdbcToOracleType(c.JdbcType),
                Nullable = true,
                Comment = c.Comment
            }).ToList();
            var javaCode = javaGen.GenerateFromSql(className, colInfos, javaOpts, sql);

            // Kotlin DTO（sql 由来の import だけ入れる）
            var kotlinCode = GenerateKotlinDto(className, columns, packageName, sql);

            // MyBatis3 Mapper XML（resultMap + sql fragment + select）
            var mybatisXml = GenerateMyBatisFromSql(className, sql, columns, packageName, cdataStyle);

            // MyBatis Mapper インターフェース
            var mapperCode = GenerateMapperInterface(className, columns, packageName);

            // iBATIS2 XML
            var ibatisXml = GenerateIBatisFromSql(className, sql, columns, packageName, cdataStyle);

            // Counts characters that XmlCdata reports as illegal in the raw SQL, and the count is
            // returned to the caller as RemovedIllegalXmlChars.
            var removedIllegal = XmlCdata.CountIllegalXmlChars(sql);

            return new SqlCodeGenResult(columns, javaCode, kotlinCode, mybatisXml, mapperCode, ibatisXml, removedIllegal);
        }

        /// <summary>
        /// Bundles the resolved columns with each generated text, so callers can show the column
        /// list next to the code that was built from it.
        /// </summary>
        public record SqlCodeGenResult(
            List<SqlColumnInfo> Columns,
            string JavaVo, string KotlinDto,
            string MyBatisXml, string MapperInterface, string IBatisXml,
            int RemovedIllegalXmlChars);

        /// <summary>
        /// Alias is the property and column key in every output. Expression is the parser's select
        /// expression, or the plain column name when the columns came from the probe.
        /// </summary>
        public record SqlColumnInfo(
            string Alias,
            string JavaType,
            string JdbcType,
            string Expression)
        {
            /// <summary>コメント。空文字は未取得。</summary>
            public string Comment { get; init; } = string.Empty;

            /// <summary>
            /// 由来テーブル。
            /// 取得できない場合は null。
            /// </summary>
            public string? BaseTable { get; init; }

            /// <summary>由来物理カラム名（BaseTable と対で解決する）。</summary>
            public string? BaseColumn { get; init; }
        }

        /// <summary>
        /// Label used inside the `&lt;!-- --&gt;` comments of both XML mappers. It uses the
        /// normalised comment text, or the alias when that text is empty, and passes either one
        /// through ForXmlComment.
        /// </summary>
        private static string SqlColumnLabel(SqlColumnInfo col)
        {
            var normalized = CommentTextSanitizer.Normalize(col.Comment);
            return CommentTextSanitizer.ForXmlComment(string.IsNullOrEmpty(normalized) ? col.Alias : normalized);
        }

        /// <summary>WHERE ROWNUM = 0 の probe SQL を生成する。</summary>
        public static string BuildProbeSql(string sql) =>
            "SELECT * FROM (\n" + sql + "\n) sub__ WHERE ROWNUM = 0";

        /// <summary>SELECT 列情報を返す（警告チェック UI 用）。</summary>
        public Task<List<SqlColumnInfo>> ResolveResultColumnsAsync(string sql) =>
            ResolveColumnsAsync(sql);

        /// <summary>
        /// Any failure on the database path, whether an exception or an unsuccessful result, falls
        /// through to the parser instead of reaching the caller.
        /// </summary>
        private async Task<List<SqlColumnInfo>> ResolveColumnsAsync(string sql)
        {
            if (_session != null)
            {
                try
                {
                    // Wraps the user's SQL as a subquery with ROWNUM = 0, so Oracle returns the
                    // column schema without fetching any rows.
                    var probeSql = BuildProbeSql(sql);
                    var result = await _session.ExecuteAsync(probeSql);
                    // Data must be present as a DataTable; a successful result without one also
                    // falls back to the parser.
                    if (result.IsSuccess && result.Data is { } dt)
                        return ExtractFromSchema(dt);
                }
                catch
                {
                    // Oracle 接続できない場合はパーサフォールバック
                }
            }
            // パーサフォールバック
            return SqlSelectParser.Parse(sql).Select(c =>
            {
                // With no database, the Java type is inferred from the alias name alone, and the
                // JDBC type is then derived from that Java type.
                var javaType = SqlSelectParser.InferJavaType(c.Alias);
                var jdbcType = JavaTypeToJdbc(javaType);
                return new SqlColumnInfo(c.Alias, javaType, jdbcType, c.Expression);
            }).ToList();
        }

        /// <summary>
        /// probe SQL の DataTable から Java 型 / JdbcType を抽出する。
        /// Java 型は各列の CLR 型から決める。
        /// </summary>
        private static List<SqlColumnInfo> ExtractFromSchema(DataTable dt)
        {
            // Columns keep the DataTable order, which follows the order of the select list.
            var columns = new List<SqlColumnInfo>();
            foreach (DataColumn col in dt.Columns)
            {
                var javaType = ClrToJavaType(col.DataType);
                var jdbcType = JavaTypeToJdbc(javaType);
                columns.Add(new SqlColumnInfo(col.ColumnName, javaType, jdbcType, col.ColumnName));
            }
            return columns;
        }

        /// <summary>
        /// Writes a MyBatis 3 mapper whose namespace and statement ids match the interface produced
        /// by GenerateMapperInterface.
        /// </summary>
        private static string GenerateMyBatisFromSql(string className, string sql,
            List<SqlColumnInfo> columns, string packageName, CdataStyle cdataStyle = CdataStyle.Span)
        {
            // SQL 本文は XmlBodyLine（区分付き）で組み立て、CdataStyle で描画する。
            // CdataStyle.None では SQL の XML メタ文字が参照にエスケープされる。
            var fullType = packageName + "." + className;
            var resultMapId = OracleTypeMapper.ToCamelCase(className) + "ResultMap";

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<!DOCTYPE mapper PUBLIC \"-//mybatis.org//DTD Mapper 3.0//EN\"");
            sb.AppendLine("    \"http://mybatis.org/dtd/mybatis-3-mapper.dtd\">");
            sb.AppendLine();
            // The namespace has the form package.mapper.ClassNameMapper, which is the same fully
            // qualified name that GenerateMapperInterface declares.
            sb.AppendLine($"<mapper namespace=\"{packageName}.mapper.{className}Mapper\">");
            sb.AppendLine();

            // resultMap（列ごとにコメントを付ける）
            sb.AppendLine($"    <resultMap id=\"{resultMapId}\" type=\"{fullType}\">");
            foreach (var col in columns)
            {
                var prop = OracleTypeMapper.ToCamelCase(col.Alias);
                // Each result element is preceded by its label, so readers of the XML can see what
                // the column means.
                sb.AppendLine($"        <!-- {SqlColumnLabel(col)} -->");
                sb.AppendLine($"        <result column=\"{col.Alias}\" property=\"{prop}\" jdbcType=\"{col.JdbcType}\"/>");
            }
            sb.AppendLine("    </resultMap>");
            sb.AppendLine();

            var sqlId = OracleTypeMapper.ToCamelCase(className) + "Sql";
            // Splitting on '\n' and applying TrimEnd also removes a trailing '\r' from CRLF input.
            // Every line is indented by eight spaces to sit inside the sql element.
            var bodyLines = sql.Split('\n')
                .Select(l => XmlBodyLine.Sql("        " + l.TrimEnd()))
                .ToList();

            // SQL fragment (共通)
            sb.AppendLine($"    <sql id=\"{sqlId}\">");
            // CdataStyle decides how the SQL text is wrapped or escaped inside the fragment.
            sb.Append(XmlCdata.RenderBody(bodyLines, cdataStyle));
            sb.AppendLine("    </sql>");
            sb.AppendLine();

            // SELECT 一覧
            sb.AppendLine($"    <select id=\"selectList\" parameterType=\"map\" resultMap=\"{resultMapId}\">");
            // selectList reuses the fragment unchanged, so the query text exists only once in the
            // file.
            sb.AppendLine($"        <include refid=\"{sqlId}\"/>");
            sb.AppendLine("    </select>");
            sb.AppendLine();

            // SELECT ページング
            sb.AppendLine($"    <select id=\"selectPage\" parameterType=\"map\" resultMap=\"{resultMapId}\">");
            // Classic ROWNUM paging, where startRow and endRow are 1-based and both inclusive;
            // startRow=11 and endRow=20 returns rows 11 to 20. The include line is built as Markup
            // rather than Sql, so RenderBody keeps it as an element, while the `<=` and `>=` lines
            // are handled as SQL text.
            sb.Append(XmlCdata.RenderBody(
                new[]
                {
                    XmlBodyLine.Sql("        SELECT * FROM ("),
                    XmlBodyLine.Sql("            SELECT A.*, ROWNUM AS RNUM FROM ("),
                    XmlBodyLine.Markup("                <include refid=\"" + sqlId + "\"/>"),
                    XmlBodyLine.Sql("            ) A WHERE ROWNUM <= #{endRow}"),
                    XmlBodyLine.Sql("        ) WHERE RNUM >= #{startRow}"),
                },
                cdataStyle));
            sb.AppendLine("    </select>");
            sb.AppendLine();

            // SELECT COUNT
            sb.AppendLine("    <select id=\"selectCount\" parameterType=\"map\" resultType=\"int\">");
            // The count query is written as literal lines, without RenderBody, and it contains no
            // XML metacharacters of its own.
            sb.AppendLine("        SELECT COUNT(*) FROM (");
            sb.AppendLine($"            <include refid=\"{sqlId}\"/>");
            sb.AppendLine("        )");
            sb.AppendLine("    </select>");
            sb.AppendLine();

            sb.AppendLine("</mapper>");
            return sb.ToString();
        }

        private static string GenerateMapperInterface(string className, List<SqlColumnInfo> columns, string packageName)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"package {packageName}.mapper;");
            sb.AppendLine();
            sb.AppendLine("import java.util.List;");
            sb.AppendLine("import java.util.Map;");
            sb.AppendLine($"import {packageName}.{className};");
            sb.AppendLine("import org.apache.ibatis.annotations.Mapper;");
            sb.AppendLine("import org.apache.ibatis.annotations.Param;");
            sb.AppendLine();
            sb.AppendLine("@Mapper");
            sb.AppendLine($"public interface {className}Mapper {{");
            sb.AppendLine();
            sb.AppendLine($"    List<{className}> selectList(Map<String, Object> params);");
            sb.AppendLine();
            // Only selectPage uses named parameters, because its XML refers to #{startRow} and
            // #{endRow} directly.
            sb.AppendLine($"    List<{className}> selectPage(@Param(\"startRow\") int startRow,");
            sb.AppendLine("                              @Param(\"endRow\") int endRow);");
            sb.AppendLine();
            sb.AppendLine("    int selectCount(Map<String, Object> params);");
            sb.AppendLine();
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// The iBATIS 2 map uses the bare class name as its namespace and places the SQL directly
        /// in the select, without a fragment.
        /// </summary>
        private static string GenerateIBatisFromSql(string className, string sql,
            List<SqlColumnInfo> columns, string packageName, CdataStyle cdataStyle = CdataStyle.Span)
        {
            var fullType = packageName + "." + className;
            var sqlMapNs = className;
            var resultMapId = OracleTypeMapper.ToCamelCase(className) + "-result";

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<!DOCTYPE sqlMap PUBLIC \"-//iBATIS.com//DTD SQL Map 2.0//EN\"");
            sb.AppendLine("    \"http://ibatis.apache.org/dtd/sql-map-2.dtd\">");
            sb.AppendLine();
            sb.AppendLine($"<sqlMap namespace=\"{sqlMapNs}\">");
            sb.AppendLine();

            sb.AppendLine($"    <resultMap id=\"{resultMapId}\" class=\"{fullType}\">");
            foreach (var col in columns)
            {
                var prop = OracleTypeMapper.ToCamelCase(col.Alias);
                sb.AppendLine($"        <!-- {SqlColumnLabel(col)} -->");
                sb.AppendLine($"        <result property=\"{prop}\" column=\"{col.Alias}\" jdbcType=\"{col.JdbcType}\"/>");
            }
            sb.AppendLine("    </resultMap>");
            sb.AppendLine();

            // The statement id embeds the class name, for example select{ClassName}List.
            sb.AppendLine($"    <select id=\"select{sqlMapNs}List\" resultMap=\"{resultMapId}\" parameterClass=\"java.util.Map\">");
            var bodyLines = sql.Split('\n')
                .Select(l => XmlBodyLine.Sql("        " + l.TrimEnd()))
                .ToList();
            sb.Append(XmlCdata.RenderBody(bodyLines, cdataStyle));
            sb.AppendLine("    </select>");
            sb.AppendLine();

            sb.AppendLine("</sqlMap>");
            return sb.ToString();
        }

        /// <summary>
        /// Every Kotlin property is nullable and defaults to null, so the data class can be
        /// constructed with no arguments.
        /// </summary>
        private static string GenerateKotlinDto(string className, List<SqlColumnInfo> columns, string packageName, string sql)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"package {packageName}");
            sb.AppendLine();

            // SQL 由来の import のみを出力
            foreach (var imp in SqlSelectParser.RequiredImports(columns.Select(c => c.JavaType)))
                sb.AppendLine(imp.Replace("import ", "import ")); // 既に "import X" 形式なのでそのまま

            sb.AppendLine();
            sb.AppendLine("/**");
            sb.AppendLine(" * Generated from SQL query");
            sb.AppendLine(" */");
            sb.AppendLine($"data class {className}(");
            var props = columns.Select(c =>
            {
                var prop = OracleTypeMapper.ToCamelCase(c.Alias);
                var kt = JavaToKotlinType(c.JavaType);
                var normalized = CommentTextSanitizer.Normalize(c.Comment);
                var cmt = CommentTextSanitizer.ForJavaBlockComment(string.IsNullOrEmpty(normalized) ? c.Alias : normalized);
                return $"    /** {cmt} */\n    val {prop}: {kt}? = null";
            });
            // Properties are joined with a comma and newline, so the last one has no trailing
            // comma before the closing parenthesis.
            sb.AppendLine(string.Join(",\n", props));
            sb.AppendLine(")");
            return sb.ToString();
        }

        /// <summary>
        /// Any CLR type not listed here, such as string, becomes String. Both decimal and double
        /// become BigDecimal.
        /// </summary>
        private static string ClrToJavaType(Type t)
        {
            if (t == typeof(decimal) || t == typeof(double)) return "BigDecimal";
            if (t == typeof(long) || t == typeof(ulong)) return "Long";
            if (t == typeof(int) || t == typeof(uint) || t == typeof(short)) return "Integer";
            if (t == typeof(DateTime)) return "LocalDateTime";
            if (t == typeof(bool)) return "Boolean";
            if (t == typeof(byte[])) return "byte[]";
            return "String";
        }

        /// <summary>
        /// All numeric Java types share NUMERIC. Types with no entry here, including Boolean and
        /// String, become VARCHAR.
        /// </summary>
        private static string JavaTypeToJdbc(string javaType) => javaType switch
        {
            "BigDecimal" or "Double" or "Float" => "NUMERIC",
            "Long" or "Integer" => "NUMERIC",
            "LocalDate" => "DATE",
            "LocalDateTime" or "OffsetDateTime" => "TIMESTAMP",
            "byte[]" => "BLOB",
            _ => "VARCHAR"
        };

        /// <summary>
        /// Java types with no entry here become String. BigDecimal and the date types are written
        /// fully qualified, so no import is needed for them.
        /// </summary>
        private static string JavaToKotlinType(string javaType) => javaType switch
        {
            "BigDecimal" => "java.math.BigDecimal",
            "LocalDate" => "java.time.LocalDate",
            "LocalDateTime" => "java.time.LocalDateTime",
            "Long" => "Long",
            "Integer" => "Int",
            "Boolean" => "Boolean",
            "byte[]" => "ByteArray",
            _ => "String"
        };

        /// <summary>
        /// This reverses JavaTypeToJdbc for the JavaVoGenerator input. For example, a decimal
        /// column becomes BigDecimal, then NUMERIC, then NUMBER, and a bool column becomes Boolean,
        /// then VARCHAR, then VARCHAR2.
        /// </summary>
        private static string OracleJdbcToOracleType(string jdbcType) => jdbcType switch
        {
            "NUMERIC" => "NUMBER",
            "DATE" => "DATE",
            "TIMESTAMP" => "TIMESTAMP",
            "CLOB" => "CLOB",
            "BLOB" => "BLOB",
            _ => "VARCHAR2"
        };
    }
}

/*
 * Builds three text outputs from a table name and its column list: MyBatis 3 mapper XML with a
 * result map and CRUD statements, a Java mapper interface, and an iBatis 2 SQL map. Each of the
 * three generators picks the key column through ResolvePk, so an explicit pkColumn or the naming
 * fallback decides which column drives the by-key select, the update and the delete. Names come
 * from the table name through OracleTypeMapper. The XML namespace and statement ids written by
 * GenerateResultMap match the package, interface name and method names written by
 * GenerateMapperInterface, so the two should be called with the same table name, package and key
 * column. Column comments pass through CommentTextSanitizer before they go into XML comments.
 */
using System.Text;
using MelraFen.Core.Models;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// MyBatis 3 XML 매퍼 코드 생성기
/// resultMap + SELECT/INSERT/UPDATE/DELETE 포함
/// </summary>
public class MyBatisGenerator
{
    /// <summary>resultMap XML 생성</summary>
    public string GenerateResultMap(string tableName, List<ColumnInfo> columns,
        string voPackage = "com.example.vo", string? pkColumn = null, string? sequenceName = null, CdataStyle cdataStyle = CdataStyle.Span)
    {
        var voClass = OracleTypeMapper.ToPascalCase(tableName) + "Vo";
        var resultMapId = OracleTypeMapper.ToCamelCase(tableName) + "ResultMap";
        var columnsId = OracleTypeMapper.ToCamelCase(tableName) + "Columns";
        // ResolvePk throws when the column list is empty, so nothing is written for a table
        // without columns.
        var pk = ResolvePk(columns, pkColumn);

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<!DOCTYPE mapper PUBLIC \"-//mybatis.org//DTD Mapper 3.0//EN\"");
        sb.AppendLine("    \"http://mybatis.org/dtd/mybatis-3-mapper.dtd\">");
        sb.AppendLine();
        sb.AppendLine($"<mapper namespace=\"{voPackage}.mapper.{voClass}Mapper\">");
        sb.AppendLine();

        // ResultMap
        sb.AppendLine($"    <resultMap id=\"{resultMapId}\" type=\"{voPackage}.{voClass}\">");
        foreach (var col in columns)
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            // The resolved key column is written as an id element and every other column as a
            // result element. Plain equality is enough because pk is itself an element of this
            // list.
            var grp = col.ColumnName == pk.ColumnName ? "id" : "result";
            var cmt = CommentTextSanitizer.Normalize(col.Comment);
            var safeCmt = CommentTextSanitizer.ForXmlComment(string.IsNullOrEmpty(cmt) ? col.ColumnName : cmt);
            sb.AppendLine($"        <!-- {safeCmt} -->");
            sb.AppendLine($"        <{grp} column=\"{col.ColumnName}\" property=\"{prop}\" jdbcType=\"{jdbcType}\"/>");
        }
        sb.AppendLine("    </resultMap>");
        sb.AppendLine();

        // SELECT 공통 컬럼
        sb.AppendLine($"    <sql id=\"{columnsId}\">");
        var colList = columns.Select(c => $"        {c.ColumnName}").ToList();
        // Joining with a comma and a newline leaves no trailing comma after the last column inside
        // the shared fragment.
        sb.AppendLine(string.Join(",\n", colList));
        sb.AppendLine("    </sql>");
        sb.AppendLine();

        // SELECT ALL
        sb.AppendLine($"    <select id=\"selectAll\" resultMap=\"{resultMapId}\">");
        sb.AppendLine($"        SELECT <include refid=\"{columnsId}\"/>");
        sb.AppendLine($"        FROM {tableName.ToUpper()}");
        sb.AppendLine("    </select>");
        sb.AppendLine();

        // SELECT BY PK
        sb.AppendLine($"    <select id=\"selectByPk\" parameterType=\"{OracleTypeMapper.ToJavaType(pk.DataType, pk.DataPrecision, pk.DataScale)}\" resultMap=\"{resultMapId}\">");
        sb.AppendLine($"        SELECT <include refid=\"{columnsId}\"/>");
        sb.AppendLine($"        FROM {tableName.ToUpper()}");
        sb.AppendLine($"        WHERE {pk.ColumnName} = #{{ {OracleTypeMapper.ToCamelCase(pk.ColumnName)} }}");
        sb.AppendLine("    </select>");
        sb.AppendLine();

        // SELECT LIST (동적 조건)
        sb.AppendLine($"    <select id=\"selectList\" parameterType=\"{voPackage}.{voClass}\" resultMap=\"{resultMapId}\">");
        sb.AppendLine($"        SELECT <include refid=\"{columnsId}\"/>");
        sb.AppendLine($"        FROM {tableName.ToUpper()}");
        // Each condition starts with AND. MyBatis's where element removes the leading AND and
        // omits WHERE when every property is null, in which case every row is selected.
        sb.AppendLine("        <where>");
        foreach (var col in columns)
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            sb.AppendLine($"            <if test=\"{prop} != null\">AND {col.ColumnName} = #{{ {prop}, jdbcType={jdbcType} }}</if>");
        }
        sb.AppendLine("        </where>");
        sb.AppendLine("    </select>");
        sb.AppendLine();

        // SELECT PAGE (Oracle ROWNUM 방식)
        sb.AppendLine($"    <select id=\"selectPage\" parameterType=\"map\" resultMap=\"{resultMapId}\">");
        // The ROWNUM <= comparison contains a raw less-than sign, which is not legal in XML text.
        // The body therefore goes through XmlCdata.RenderBody with cdataStyle, and the include
        // line is tagged Markup to keep it apart from the SQL lines.
        sb.Append(XmlCdata.RenderBody(
        [
            XmlBodyLine.Sql("        SELECT * FROM ("),
            XmlBodyLine.Sql("            SELECT A.*, ROWNUM AS RNUM FROM ("),
            XmlBodyLine.Markup("                SELECT <include refid=\"" + columnsId + "\"/>"),
            XmlBodyLine.Sql("                FROM " + tableName.ToUpper()),
            XmlBodyLine.Sql("                ORDER BY 1"),
            XmlBodyLine.Sql("            ) A WHERE ROWNUM <= #{endRow}"),
            XmlBodyLine.Sql("        ) WHERE RNUM >= #{startRow}"),
        ], cdataStyle));
        sb.AppendLine("    </select>");
        sb.AppendLine();

        // INSERT
        var seqNextVal = sequenceName;
        sb.AppendLine($"    <insert id=\"insert\" parameterType=\"{voPackage}.{voClass}\">");
        // A non-blank sequence name adds a selectKey that runs NEXTVAL before the insert and
        // stores the value, typed long, in the key property, so the key's placeholder in VALUES
        // picks it up.
        if (!string.IsNullOrWhiteSpace(seqNextVal))
        {
            sb.AppendLine($"        <selectKey keyProperty=\"{OracleTypeMapper.ToCamelCase(pk.ColumnName)}\" resultType=\"long\" order=\"BEFORE\">");
            sb.AppendLine($"            SELECT {seqNextVal}.NEXTVAL FROM DUAL");
            sb.AppendLine("        </selectKey>");
        }
        sb.AppendLine($"        INSERT INTO {tableName.ToUpper()}");
        sb.AppendLine("        <trim prefix=\"(\" suffix=\")\" suffixOverrides=\",\">");
        // A nullable column other than the key is listed only when its property is non-null, so an
        // omitted column takes whatever the table gives it. The key and every non-nullable column
        // are always listed.
        foreach (var col in columns)
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            if (col.Nullable && col.ColumnName != pk.ColumnName)
                sb.AppendLine($"            <if test=\"{prop} != null\">{col.ColumnName},</if>");
            else
                sb.AppendLine($"            {col.ColumnName},");
        }
        sb.AppendLine("        </trim>");
        sb.AppendLine("        <trim prefix=\"VALUES (\" suffix=\")\" suffixOverrides=\",\">");
        // The values list applies the same condition in the same column order, so each column
        // lines up with its placeholder. Each trim removes the trailing comma left by the last
        // entry.
        foreach (var col in columns)
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            if (col.Nullable && col.ColumnName != pk.ColumnName)
                sb.AppendLine($"            <if test=\"{prop} != null\">#{{ {prop}, jdbcType={jdbcType} }},</if>");
            else
                sb.AppendLine($"            #{{ {prop}, jdbcType={jdbcType} }},");
        }
        sb.AppendLine("        </trim>");
        sb.AppendLine("    </insert>");
        sb.AppendLine();

        // UPDATE
        sb.AppendLine($"    <update id=\"update\" parameterType=\"{voPackage}.{voClass}\">");
        sb.AppendLine($"        UPDATE {tableName.ToUpper()}");
        sb.AppendLine("        <set>");
        // The key column is left out of SET and used only in the WHERE clause.
        foreach (var col in columns.Where(c => c.ColumnName != pk.ColumnName))
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            // A null property skips a nullable column and leaves its stored value. Non-nullable
            // columns are always set, so a null there is bound as null. The set element drops the
            // final trailing comma.
            if (col.Nullable)
                sb.AppendLine($"            <if test=\"{prop} != null\">{col.ColumnName} = #{{ {prop}, jdbcType={jdbcType} }},</if>");
            else
                sb.AppendLine($"            {col.ColumnName} = #{{ {prop}, jdbcType={jdbcType} }},");
        }
        sb.AppendLine("        </set>");
        sb.AppendLine($"        WHERE {pk.ColumnName} = #{{ {OracleTypeMapper.ToCamelCase(pk.ColumnName)} }}");
        sb.AppendLine("    </update>");
        sb.AppendLine();

        // DELETE
        sb.AppendLine($"    <delete id=\"delete\" parameterType=\"{OracleTypeMapper.ToJavaType(pk.DataType, pk.DataPrecision, pk.DataScale)}\">");
        sb.AppendLine($"        DELETE FROM {tableName.ToUpper()}");
        sb.AppendLine($"        WHERE {pk.ColumnName} = #{{ {OracleTypeMapper.ToCamelCase(pk.ColumnName)} }}");
        sb.AppendLine("    </delete>");
        sb.AppendLine();

        sb.AppendLine("</mapper>");
        return sb.ToString();
    }

    /// <summary>Mapper 인터페이스 생성 (MyBatis 3)</summary>
    public string GenerateMapperInterface(string tableName, List<ColumnInfo> columns,
        string voPackage = "com.example.vo", string? pkColumn = null)
    {
        var voClass = OracleTypeMapper.ToPascalCase(tableName) + "Vo";
        var mapperClass = voClass + "Mapper";
        var pk = ResolvePk(columns, pkColumn);
        var pkJavaType = OracleTypeMapper.ToJavaType(pk.DataType, pk.DataPrecision, pk.DataScale);
        var pkProp = OracleTypeMapper.ToCamelCase(pk.ColumnName);

        var sb = new StringBuilder();
        sb.AppendLine($"package {voPackage}.mapper;");
        sb.AppendLine();
        sb.AppendLine("import java.util.List;");
        sb.AppendLine("import java.util.Map;");
        sb.AppendLine($"import {voPackage}.{voClass};");
        sb.AppendLine("import org.apache.ibatis.annotations.Mapper;");
        sb.AppendLine("import org.apache.ibatis.annotations.Param;");
        sb.AppendLine();
        sb.AppendLine("@Mapper");
        sb.AppendLine($"public interface {mapperClass} {{");
        sb.AppendLine();
        sb.AppendLine($"    List<{voClass}> selectAll();");
        sb.AppendLine();
        // Method names match the statement ids in GenerateResultMap. The key parameter uses the
        // key column's Java type and camelCase name, as in selectByPk and delete there.
        sb.AppendLine($"    {voClass} selectByPk({pkJavaType} {pkProp});");
        sb.AppendLine();
        sb.AppendLine($"    List<{voClass}> selectList({voClass} vo);");
        sb.AppendLine();
        // The @Param names match #{startRow} and #{endRow} in the selectPage statement, whose
        // parameterType is map.
        sb.AppendLine($"    List<{voClass}> selectPage(@Param(\"startRow\") int startRow, @Param(\"endRow\") int endRow);");
        sb.AppendLine();
        sb.AppendLine($"    int insert({voClass} vo);");
        sb.AppendLine();
        sb.AppendLine($"    int update({voClass} vo);");
        sb.AppendLine();
        sb.AppendLine($"    int delete({pkJavaType} {pkProp});");
        sb.AppendLine();
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>iBatis 2 SQL Map XML 생성 (레거시 스타일)</summary>
    public string GenerateIBatisResultMap(string tableName, List<ColumnInfo> columns,
        string voPackage = "com.example.vo", string? pkColumn = null, string? sequenceName = null)
    {
        // Unlike the MyBatis path, voClass here is already fully qualified. Statement ids and the
        // column fragment id carry the PascalCase table name instead.
        var voClass = voPackage + "." + OracleTypeMapper.ToPascalCase(tableName) + "Vo";
        var resultId = OracleTypeMapper.ToCamelCase(tableName) + "-result";
        var className = OracleTypeMapper.ToPascalCase(tableName);
        var pk = ResolvePk(columns, pkColumn);

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<!DOCTYPE sqlMap PUBLIC \"-//iBATIS.com//DTD SQL Map 2.0//EN\"");
        sb.AppendLine("    \"http://ibatis.apache.org/dtd/sql-map-2.dtd\">");
        sb.AppendLine();
        sb.AppendLine($"<sqlMap namespace=\"{className}\">");
        sb.AppendLine();

        sb.AppendLine($"    <resultMap id=\"{resultId}\" class=\"{voClass}\">");
        // Every column, the key included, is written as a result element here. There is no
        // separate id element.
        foreach (var col in columns)
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            var cmt = CommentTextSanitizer.Normalize(col.Comment);
            var safeCmt = CommentTextSanitizer.ForXmlComment(string.IsNullOrEmpty(cmt) ? col.ColumnName : cmt);
            sb.AppendLine($"        <!-- {safeCmt} -->");
            sb.AppendLine($"        <result property=\"{prop}\" column=\"{col.ColumnName}\" jdbcType=\"{jdbcType}\"/>");
        }
        sb.AppendLine("    </resultMap>");
        sb.AppendLine();

        // 전체 컬럼
        var allCols = string.Join(", ", columns.Select(c => c.ColumnName));
        sb.AppendLine($"    <sql id=\"{className}-columns\">{allCols}</sql>");
        sb.AppendLine();

        // SELECT LIST
        sb.AppendLine($"    <select id=\"select{className}List\" resultMap=\"{resultId}\" parameterClass=\"{voClass}\">");
        sb.AppendLine($"        SELECT <include refid=\"{className}-columns\"/>");
        sb.AppendLine($"        FROM {tableName.ToUpper()}");
        // dynamic adds WHERE only when at least one nested condition applies, and iBatis drops the
        // first nested AND prepend. A parameter with every property null therefore selects all
        // rows.
        sb.AppendLine("        <dynamic prepend=\"WHERE\">");
        foreach (var col in columns)
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            // Parameters use the inline iBatis 2 form #property:jdbcType=TYPE#, with the type
            // taken from the same mapping as the result map.
            sb.AppendLine($"            <isNotNull prepend=\"AND\" property=\"{prop}\">{col.ColumnName} = #{prop}:jdbcType={jdbcType}#</isNotNull>");
        }
        sb.AppendLine("        </dynamic>");
        sb.AppendLine("    </select>");
        sb.AppendLine();

        // SELECT BY PK
        var pkProp = OracleTypeMapper.ToCamelCase(pk.ColumnName);
        sb.AppendLine($"    <select id=\"select{className}\" resultMap=\"{resultId}\" parameterClass=\"{OracleTypeMapper.ToJavaType(pk.DataType, pk.DataPrecision, pk.DataScale)}\">");
        sb.AppendLine($"        SELECT <include refid=\"{className}-columns\"/>");
        sb.AppendLine($"        FROM {tableName.ToUpper()}");
        sb.AppendLine($"        WHERE {pk.ColumnName} = #{pkProp}#");
        sb.AppendLine("    </select>");
        sb.AppendLine();

        // INSERT
        sb.AppendLine($"    <insert id=\"insert{className}\" parameterClass=\"{voClass}\">");
        // type pre runs the sequence query before the insert and assigns the value to the key
        // property, which the VALUES placeholder then binds.
        if (!string.IsNullOrWhiteSpace(sequenceName))
        {
            sb.AppendLine($"        <selectKey keyProperty=\"{pkProp}\" resultClass=\"long\" type=\"pre\">");
            sb.AppendLine($"            SELECT {sequenceName}.NEXTVAL FROM DUAL");
            sb.AppendLine("        </selectKey>");
        }
        // Unlike the MyBatis insert, every column is listed and bound, nulls included. allCols and
        // the placeholders are built from the same column order, so they line up one to one.
        sb.AppendLine($"        INSERT INTO {tableName.ToUpper()} ({allCols})");
        var placeholders = string.Join(", ", columns.Select(c =>
        {
            var p = OracleTypeMapper.ToCamelCase(c.ColumnName);
            var jt = OracleTypeMapper.ToIBatisJdbcType(c.DataType, c.DataPrecision, c.DataScale);
            return $"#{p}:jdbcType={jt}#";
        }));
        sb.AppendLine($"        VALUES ({placeholders})");
        sb.AppendLine("    </insert>");
        sb.AppendLine();

        // UPDATE
        sb.AppendLine($"    <update id=\"update{className}\" parameterClass=\"{voClass}\">");
        sb.AppendLine($"        UPDATE {tableName.ToUpper()}");
        sb.AppendLine("        <dynamic prepend=\"SET\">");
        // Each non-key column is set only when its property is non-null, whatever its nullability.
        // dynamic drops the comma prepend of the first column that is written.
        foreach (var col in columns.Where(c => c.ColumnName != pk.ColumnName))
        {
            var prop = OracleTypeMapper.ToCamelCase(col.ColumnName);
            var jdbcType = OracleTypeMapper.ToIBatisJdbcType(col.DataType, col.DataPrecision, col.DataScale);
            sb.AppendLine($"            <isNotNull prepend=\",\" property=\"{prop}\">{col.ColumnName} = #{prop}:jdbcType={jdbcType}#</isNotNull>");
        }
        sb.AppendLine("        </dynamic>");
        sb.AppendLine($"        WHERE {pk.ColumnName} = #{pkProp}#");
        sb.AppendLine("    </update>");
        sb.AppendLine();

        // DELETE
        sb.AppendLine($"    <delete id=\"delete{className}\" parameterClass=\"{OracleTypeMapper.ToJavaType(pk.DataType, pk.DataPrecision, pk.DataScale)}\">");
        sb.AppendLine($"        DELETE FROM {tableName.ToUpper()} WHERE {pk.ColumnName} = #{pkProp}#");
        sb.AppendLine("    </delete>");
        sb.AppendLine();

        sb.AppendLine("</sqlMap>");
        return sb.ToString();
    }

    /// <summary>
    /// An explicit pkColumn is matched without regard to case. If pkColumn is empty or no column
    /// matches, the first column named ID or ending in _ID is used, and failing that the first
    /// column. For USER_NAME, DEPT_ID, ID with no pkColumn, list order gives DEPT_ID. An empty list
    /// makes First throw InvalidOperationException.
    /// </summary>
    private static ColumnInfo ResolvePk(List<ColumnInfo> columns, string? pkColumn)
    {
        if (!string.IsNullOrEmpty(pkColumn))
        {
            var found = columns.FirstOrDefault(c => string.Equals(c.ColumnName, pkColumn, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }
        return columns.FirstOrDefault(c => c.ColumnName.EndsWith("_ID", StringComparison.OrdinalIgnoreCase)
            || c.ColumnName.Equals("ID", StringComparison.OrdinalIgnoreCase))
            ?? columns.First();
    }
}

using System.Text;
using MelraFen.Core.Models;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// CodeGen Grid 아티팩트 생성기.
/// MiPlatform, Nexacro17, WebSquare5, XBuilder Grid XML, JSON/XML 샘플.
/// </summary>
public static class GridArtifactGenerators
{
    // ── MiPlatform Grid XML ──
    public static string BuildMiPlatformXml(string tableName, List<ColumnInfo> cols, bool useCamelCase = false, bool useUpperCase = false)
    {
        string name = tableName.ToLower().Replace(".", "_");
        var sb = new StringBuilder();

        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine($"<!-- MiPlatform 4  Dataset + Grid  [{tableName}] -->");
        sb.AppendLine();
        sb.AppendLine($"<Dataset id=\"ds_{name}\">");
        sb.AppendLine("    <ColumnInfo>");
        foreach (var c in cols)
        {
            sb.AppendLine($"        <Column id=\"{ColId(c, useCamelCase, useUpperCase)}\" type=\"{MpType(c)}\" size=\"{MpSize(c)}\"/>");
        }
        sb.AppendLine("    </ColumnInfo>");
        sb.AppendLine("    <Rows/>");
        sb.AppendLine("</Dataset>");
        sb.AppendLine();

        var widths = cols.Select(ColWidth).ToList();
        sb.AppendLine($"<Grid id=\"grd_{name}\"");
        sb.AppendLine($"      x=\"0\" y=\"0\" width=\"{Math.Min(widths.Sum(), 1200)}\" height=\"300\"");
        sb.AppendLine($"      datasetid=\"ds_{name}\">");
        sb.AppendLine("    <Formats>");
        sb.AppendLine("        <Format id=\"default\">");
        sb.AppendLine("            <Columns>");
        foreach (var w in widths)
        {
            sb.AppendLine($"                <Col width=\"{w}\"/>");
        }
        sb.AppendLine("            </Columns>");
        sb.AppendLine("            <Rows>");
        sb.AppendLine("                <Row height=\"24\" band=\"head\"/>");
        sb.AppendLine("                <Row height=\"20\" band=\"body\"/>");
        sb.AppendLine("            </Rows>");
        sb.AppendLine("            <Band id=\"head\">");
        for (int i = 0; i < cols.Count; i++)
        {
            sb.AppendLine($"                <Cell col=\"{i}\" text=\"{XmlLabel(cols[i])}\" background=\"0xffdddddd\" halign=\"center\"/>");
        }
        sb.AppendLine("            </Band>");
        sb.AppendLine("            <Band id=\"body\">");
        for (int i = 0; i < cols.Count; i++)
        {
            sb.AppendLine($"                <Cell col=\"{i}\" text=\"ds_{name}.{ColId(cols[i], useCamelCase, useUpperCase)}\" edittype=\"{MpEditType(cols[i])}\"/>");
        }
        sb.AppendLine("            </Band>");
        sb.AppendLine("        </Format>");
        sb.AppendLine("    </Formats>");
        sb.AppendLine("</Grid>");

        return sb.ToString();
    }

    // ── Nexacro 17 Grid XML ──
    public static string BuildNexacroXml(string tableName, List<ColumnInfo> cols, bool useCamelCase = false, bool useUpperCase = false)
    {
        string name = tableName.ToLower().Replace(".", "_");
        var sb = new StringBuilder();

        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine($"<!-- Nexacro 17  Dataset + Grid  [{tableName}] -->");
        sb.AppendLine();
        sb.AppendLine($"<Dataset id=\"Dataset_{name}\">");
        sb.AppendLine("    <ColumnInfo>");
        foreach (var c in cols)
        {
            sb.AppendLine($"        <Column id=\"{ColId(c, useCamelCase, useUpperCase)}\" type=\"{NxType(c)}\" size=\"256\"/>");
        }
        sb.AppendLine("    </ColumnInfo>");
        sb.AppendLine("    <Rows/>");
        sb.AppendLine("</Dataset>");
        sb.AppendLine();

        var widths = cols.Select(ColWidth).ToList();
        sb.AppendLine($"<Grid id=\"Grid_{name}\" taborder=\"10\"");
        sb.AppendLine($"      Left=\"0\" Top=\"0\" Width=\"{Math.Min(widths.Sum(), 1200)}\" Height=\"300\"");
        sb.AppendLine($"      datasetid=\"Dataset_{name}\">");
        sb.AppendLine("    <Formats>");
        sb.AppendLine("        <Format id=\"default\">");
        sb.AppendLine("            <Columns>");
        foreach (var w in widths)
        {
            sb.AppendLine($"                <Column size=\"{w}\"/>");
        }
        sb.AppendLine("            </Columns>");
        sb.AppendLine("            <Rows>");
        sb.AppendLine("                <Row size=\"24\" band=\"head\"/>");
        sb.AppendLine("                <Row size=\"20\" band=\"body\"/>");
        sb.AppendLine("            </Rows>");
        sb.AppendLine("            <Band id=\"head\">");
        foreach (var c in cols)
        {
            sb.AppendLine($"                <Cell text=\"{XmlLabel(c)}\"/>");
        }
        sb.AppendLine("            </Band>");
        sb.AppendLine("            <Band id=\"body\">");
        foreach (var c in cols)
        {
            sb.AppendLine($"                <Cell text=\"bind:{ColId(c, useCamelCase, useUpperCase)}\" edittype=\"{NxEditType(c)}\"/>");
        }
        sb.AppendLine("            </Band>");
        sb.AppendLine("        </Format>");
        sb.AppendLine("    </Formats>");
        sb.AppendLine("</Grid>");

        return sb.ToString();
    }

    // ── XBuilder Grid XML ──
    public static string BuildXBuilderXml(string tableName, List<ColumnInfo> cols, bool useCamelCase = false, bool useUpperCase = false)
    {
        var name = tableName.ToLower().Replace(".", "_");
        var sb = new StringBuilder();

        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine($"<!-- DevOn XBuilder  Grid Definition  [{tableName}] -->");
        sb.AppendLine();
        sb.AppendLine($"<xbGridConfig id=\"grd_{name}\" datasetId=\"ds_{name}\"");
        sb.AppendLine($"              width=\"{Math.Min(cols.Select(ColWidth).Sum(), 1200)}\" height=\"300\">");
        sb.AppendLine("    <Header>");
        sb.AppendLine("        <Row height=\"25\">");
        foreach (var c in cols)
        {
            sb.AppendLine($"            <Col text=\"{XmlLabel(c)}\" width=\"{ColWidth(c)}\" halign=\"CENTER\" datatype=\"{XbType(c)}\"/>");
        }
        sb.AppendLine("        </Row>");
        sb.AppendLine("    </Header>");
        sb.AppendLine("    <Body>");
        sb.AppendLine("        <Row height=\"22\">");
        foreach (var c in cols)
        {
            sb.AppendLine($"            <Col id=\"{ColId(c, useCamelCase, useUpperCase)}\" datatype=\"{XbType(c)}\" width=\"{ColWidth(c)}\" edittype=\"{XbEditType(c)}\"/>");
        }
        sb.AppendLine("        </Row>");
        sb.AppendLine("    </Body>");
        sb.AppendLine("    <Dataset>");
        sb.AppendLine("        <dsColumnInfo>");
        foreach (var c in cols)
        {
            var size = c.DataLength ?? (c.DataPrecision > 0 ? c.DataPrecision : 256);
            sb.AppendLine($"            <Col id=\"{ColId(c, useCamelCase, useUpperCase)}\" type=\"{XbType(c)}\" size=\"{size}\"/>");
        }
        sb.AppendLine("        </dsColumnInfo>");
        sb.AppendLine("    </Dataset>");
        sb.AppendLine("</xbGridConfig>");

        return sb.ToString();
    }

    // ── WebSquare5 XML ──
    public static string BuildWebSquareXml(string name, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
    {
        var n = name.ToLower().Replace(".", "_");
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine($"<!-- WebSquare5  dataList + gridView  [{name}] -->");
        sb.AppendLine("<w2:widget xmlns:w2=\"http://www.w2soft.com/websquare\">");
        sb.AppendLine();
        sb.AppendLine($"    <w2:dataList id=\"dsList_{n}\">");
        sb.AppendLine("        <w2:columnInfo>");
        foreach (var c in cols)
        {
            sb.AppendLine($"            <w2:column id=\"{ColId(c, useCamelCase, useUpperCase)}\" type=\"{WsType(c)}\" size=\"{WsSize(c)}\"/>");
        }
        sb.AppendLine("        </w2:columnInfo>");
        sb.AppendLine("    </w2:dataList>");
        sb.AppendLine();

        var widths = cols.Select(ColWidth).ToList();
        sb.AppendLine($"    <w2:gridView id=\"gridView_{n}\" dataListId=\"dsList_{n}\"");
        sb.AppendLine($"                width=\"{Math.Min(widths.Sum(), 1200)}\" height=\"300\">");
        sb.AppendLine("        <w2:head>");
        sb.AppendLine("            <w2:row>");
        foreach (var (c, w) in cols.Zip(widths))
        {
            sb.AppendLine($"                <w2:column title=\"{XmlLabel(c)}\" width=\"{w}\" dataType=\"{WsType(c)}\" editType=\"{WsEditType(c)}\"/>");
        }
        sb.AppendLine("            </w2:row>");
        sb.AppendLine("        </w2:head>");
        sb.AppendLine("        <w2:body>");
        sb.AppendLine("            <w2:row>");
        foreach (var (c, w) in cols.Zip(widths))
        {
            sb.AppendLine($"                <w2:column id=\"{ColId(c, useCamelCase, useUpperCase)}\" width=\"{w}\" dataType=\"{WsType(c)}\" editType=\"{WsEditType(c)}\"/>");
        }
        sb.AppendLine("            </w2:row>");
        sb.AppendLine("        </w2:body>");
        sb.AppendLine("    </w2:gridView>");
        sb.AppendLine();
        sb.AppendLine("</w2:widget>");
        return sb.ToString();
    }

    private static string WsType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "FLOAT",
        "NUMBER" => "NUMBER",
        "DATE" or "TIMESTAMP" => "DATE",
        _ => "STRING"
    };

    private static string WsSize(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => (c.DataPrecision ?? 18).ToString(),
        "DATE" or "TIMESTAMP" => "256",
        _ => (c.DataLength ?? 256).ToString()
    };

    private static string WsEditType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => "number",
        "DATE" or "TIMESTAMP" => "date",
        _ => "text"
    };

    // ── JSON 샘플 ──
    public static string BuildJsonSample(string name, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            var key = ColId(c, useCamelCase, useUpperCase);
            var val = JsonSampleValue(c);
            var comma = i < cols.Count - 1 ? "," : "";
            sb.AppendLine($"  \"{key}\": {val}{comma}");
        }
        sb.AppendLine("}");
        return sb.ToString();
    }

    private static string JsonSampleValue(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "0.00",
        "NUMBER" => "0",
        "DATE" or "TIMESTAMP" => "\"2026-01-01\"",
        "BLOB" or "CLOB" => "null",
        _ => "\"\""
    };

    // ── XML 샘플 ──
    public static string BuildXmlSample(string name, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
    {
        var root = OracleTypeMapper.ToPascalCase(name);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine($"<{root}>");
        foreach (var c in cols)
        {
            var tag = ColId(c, useCamelCase, useUpperCase);
            var val = XmlSampleValue(c);
            sb.AppendLine($"    <!-- {XmlCommentLabel(c)} -->");
            sb.AppendLine($"    <{tag}>{val}</{tag}>");
        }
        sb.AppendLine($"</{root}>");
        return sb.ToString();
    }

    private static string XmlSampleValue(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "0.00",
        "NUMBER" => "0",
        "DATE" or "TIMESTAMP" => "2026-01-01",
        _ => ""
    };

    // ── AUI Grid JS ──
    public static string BuildAuiGridJs(string tableName, List<ColumnInfo> cols, bool useCamelCase, bool useUpperCase = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"// AUI Grid columnLayout — [{tableName}]");
        sb.AppendLine("var columnLayout = [");
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            var field = ColId(c, useCamelCase, useUpperCase);
            var comma = i < cols.Count - 1 ? "," : "";
            sb.AppendLine($"    {{ dataField: \"{field}\", headerText: \"{JsLabel(c)}\", dataType: \"{AuiDataType(c)}\", width: {ColWidth(c)} }}{comma}");
        }
        sb.AppendLine("];");
        sb.AppendLine();
        sb.AppendLine("var gridProps = {");
        sb.AppendLine("    editable: true,");
        sb.AppendLine("    showRowCheckColumn: true,");
        sb.AppendLine("    showStateColumn: true");
        sb.AppendLine("};");
        sb.AppendLine();
        sb.AppendLine("// AUIGrid.create(\"#gridWrap\", columnLayout, gridProps);");
        return sb.ToString();
    }

    private static string AuiDataType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "float",
        "NUMBER" => "numeric",
        "DATE" or "TIMESTAMP" => "date",
        _ => "string"
    };

    // ── 타입/폭 유틸 ──
    private static string MpType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "FLOAT",
        "NUMBER" => "INT",
        "DATE" or "TIMESTAMP" => "DATE",
        _ => "STRING"
    };

    private static string MpSize(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => "18",
        "DATE" or "TIMESTAMP" => "256",
        _ => (c.DataLength ?? 256).ToString()
    };

    private static string MpEditType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => "normaledit",
        "DATE" or "TIMESTAMP" => "dateedit",
        _ => "normaledit"
    };

    private static string NxType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "FLOAT",
        "NUMBER" => "INT",
        "DATE" or "TIMESTAMP" => "DATETIME",
        _ => "STRING"
    };

    private static string NxEditType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => "number",
        "DATE" or "TIMESTAMP" => "datetime",
        _ => "text"
    };

    private static string XbType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale > 0 => "FLOAT",
        "NUMBER" => "INT",
        "DATE" or "TIMESTAMP" => "DATE",
        _ => "STRING"
    };

    private static string XbEditType(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => "EDIT",
        "DATE" or "TIMESTAMP" => "DATE",
        _ => "EDIT"
    };

    private static int ColWidth(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" => 80,
        "DATE" or "TIMESTAMP" => 110,
        _ when c.DataLength <= 10 => 70,
        _ when c.DataLength <= 30 => 100,
        _ when c.DataLength <= 100 => 130,
        _ => 160
    };

    private static string ColId(ColumnInfo c, bool useCamelCase, bool useUpperCase = false)
    {
        if (useCamelCase) return OracleTypeMapper.ToCamelCase(c.ColumnName);
        return useUpperCase ? c.ColumnName.ToUpper() : c.ColumnName.ToLower();
    }

    private static string XmlLabel(ColumnInfo c)
    {
        var s = CommentTextSanitizer.Normalize(c.Comment);
        return CommentTextSanitizer.ForXmlAttribute(string.IsNullOrEmpty(s) ? c.ColumnName : s);
    }

    private static string JsLabel(ColumnInfo c)
    {
        var s = CommentTextSanitizer.Normalize(c.Comment);
        return CommentTextSanitizer.ForJsString(string.IsNullOrEmpty(s) ? c.ColumnName : s);
    }

    private static string XmlCommentLabel(ColumnInfo c)
    {
        var s = CommentTextSanitizer.Normalize(c.Comment);
        return CommentTextSanitizer.ForXmlComment(string.IsNullOrEmpty(s) ? c.ColumnName : s);
    }
}

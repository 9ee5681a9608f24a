/*
 * Writes a Mermaid erDiagram from table and foreign key metadata, and can wrap that text in a
 * standalone HTML page that renders it with the Mermaid script. Output of GenerateMermaidErd is
 * meant as the input of GenerateHtml.
 */
using System.Net;
using System.Text;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

public class SchemaCanvasService
{
    public string GenerateMermaidErd(IReadOnlyList<TableMeta> tables, IReadOnlyList<ForeignKeyMeta> fks)
    {
        var sb = new StringBuilder();
        sb.AppendLine("erDiagram");

        foreach (var table in tables)
        {
            sb.AppendLine($"    {SanitizeName(table.TableName)} {{");
            foreach (var col in table.Columns)
            {
                string pk = col.IsPrimaryKey ? " PK" : "";
                string type = SanitizeType(col.DataType, col.DataLength);
                sb.AppendLine($"        {type} {SanitizeName(col.ColumnName)}{pk}");
            }
            sb.AppendLine("    }");
        }

        foreach (var fk in fks)
        {
            // The doubled braces emit one brace, so each line reads FROM }o--|| TO, zero or more
            // child rows to exactly one parent, labeled with the quoted key name.
            sb.AppendLine($"    {SanitizeName(fk.FromTable)} }}o--||  {SanitizeName(fk.ToTable)} : \"{fk.FkName}\"");
        }

        return sb.ToString();
    }

    public string GenerateHtml(string mermaidContent, string title = "Schema ERD")
    {
        string encodedTitle = WebUtility.HtmlEncode(title);
        // Encoding keeps characters such as < or & in names or labels from being read as HTML
        // markup.
        string encodedContent = WebUtility.HtmlEncode(mermaidContent);
        return $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""UTF-8""/>
  <title>{encodedTitle}</title>
  <script src=""https://cdn.jsdelivr.net/npm/mermaid/dist/mermaid.min.js""></script>
  <style>
    body {{ font-family: sans-serif; background: #fff; padding: 16px; }}
    h2 {{ color: #333; }}
    .mermaid {{ max-width: 100%; overflow: auto; }}
  </style>
</head>
<body>
  <h2>{encodedTitle}</h2>
  <div class=""mermaid"">
{encodedContent}
  </div>
  <script>mermaid.initialize({{startOnLoad:true, theme:'default', er:{{diagramPadding:20}}}});</script>
</body>
</html>";
    }

    /// <summary>
    /// For example ORDER-LINE ITEM becomes ORDER_LINE_ITEM.
    /// </summary>
    private static string SanitizeName(string name) => name.Replace(" ", "_").Replace("-", "_");

    private static string SanitizeType(string dataType, string dataLength)
    {
        // Types outside the listed Oracle names, TIMESTAMP for one, fall back to string.
        return dataType switch
        {
            "VARCHAR2" or "NVARCHAR2" or "CHAR" => "string",
            "NUMBER" => "number",
            "DATE" => "date",
            "CLOB" or "BLOB" => "lob",
            _ => "string"
        };
    }
}

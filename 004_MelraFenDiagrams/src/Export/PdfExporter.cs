/*
 * Writes an A4 PDF in a dark colour scheme listing the tables a parsed object reads and writes.
 * ExportTableInOut draws a title block and timestamp, then an IN section for Select accesses and
 * an OUT section for every other access type. DrawRowsPaged splits each list into page-sized
 * chunks for DrawTableRows, adds pages as needed and returns the graphics object of the page it
 * ended on. The running vertical position y is threaded through every call.
 */
using MelraFen.Core.ObjectParser;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace MelraFen.Diagrams.Export;

/// <summary>
/// TABLE IN/OUT 섹션 PDF 내보내기 (다크 테마)
/// </summary>
public class PdfExporter
{
    // PDFsharp finds no font unless told where fonts come from; this runs before the fonts below are made.
    static readonly bool _fontsReady = MelraFen.Diagrams.Report.PdfFontResolver.EnsureInstalled();

    static readonly XFont _title  = new("Malgun Gothic", 16, XFontStyleEx.Bold);
    static readonly XFont _header = new("Malgun Gothic", 11, XFontStyleEx.Bold);
    static readonly XFont _body   = new("Malgun Gothic", 10, XFontStyleEx.Regular);
    static readonly XFont _small  = new("Malgun Gothic", 9,  XFontStyleEx.Regular);

    static readonly XColor _accent  = XColor.FromArgb(78, 201, 176);   // #4EC9B0
    static readonly XColor _bgDark  = XColor.FromArgb(30, 30, 46);     // #1E1E2E
    static readonly XColor _bgMid   = XColor.FromArgb(46, 46, 66);      // #2E2E42
    static readonly XColor _fg      = XColor.FromArgb(205, 214, 244);   // #CDD6F4
    static readonly XColor _inColor = XColor.FromArgb(137, 220, 235);   // #89DCEB cyan
    static readonly XColor _outColor= XColor.FromArgb(250, 179, 135);    // #FAB387

    public void ExportTableInOut(PlSqlObject obj, string filePath)
    {
        var doc = new PdfDocument();
        doc.Info.Title = $"{obj.Name} TABLE IN/OUT";
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        var gfx = XGraphics.FromPdfPage(page);

        // MarginX is both the side margin and the starting top; DrawRowsPaged reuses it as the
        // bottom margin and as the top of new pages.
        double MarginX = 40, y = MarginX;
        double cw = page.Width.Point - MarginX * 2;

        // 제목 블록
        gfx.DrawRectangle(new XSolidBrush(_bgMid), MarginX - 4, y - 4, cw + 8, 30);
        gfx.DrawString($"[{obj.Type}] {obj.Name} — TABLE IN/OUT 명세",
            _title, new XSolidBrush(_accent), new XRect(MarginX, y, cw, 30), XStringFormats.CenterLeft);
        y += 36;
        gfx.DrawString($"생성: {DateTime.Now:yyyy-MM-dd HH:mm}",
            _small, new XSolidBrush(_fg), new XRect(MarginX, y, cw, 14), XStringFormats.CenterLeft);
        y += 24;

        y = DrawSection(gfx, "■ IN (읽기)", _inColor, MarginX, y, cw);
        var tableIn = obj.TableAccesses.Where(t => t.AccessType == TableAccessType.Select).ToList();
        // gfx must be reassigned, because paging may dispose it and return one for a later page;
        // the OUT section then continues on that page.
        gfx = DrawRowsPaged(doc, gfx, tableIn, MarginX, ref y, cw, _inColor);
        y += 12;

        y = DrawSection(gfx, "■ OUT (쓰기)", _outColor, MarginX, y, cw);
        var tableOut = obj.TableAccesses.Where(t => t.AccessType != TableAccessType.Select).ToList();
        // Long lists continue on new pages once the rows reach the bottom margin.
        gfx = DrawRowsPaged(doc, gfx, tableOut, MarginX, ref y, cw, _outColor);

        doc.Save(filePath);
    }

    XGraphics DrawRowsPaged(PdfDocument doc, XGraphics gfx, List<TableAccess> rows, double x, ref double y, double w, XColor color)
    {
        // The do-while runs at least once, so an empty list still reaches DrawTableRows and gets
        // its placeholder line.
        double bottom = gfx.PageSize.Height - x;
        int i = 0;
        do
        {
            // 20 points are kept for the header row and each data row takes 18. Example: A4 is
            // about 842 points high, so bottom is 802; at y = 100, (802 - 100 - 20) / 18 gives 39
            // rows.
            int fit = (int)((bottom - y - 20) / 18);
            // When not even one row fits and rows remain, a fresh A4 page starts and fit is
            // recomputed from the top margin.
            if (fit < 1 && i < rows.Count)
            {
                gfx.Dispose();
                var page = doc.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                y = x;
                continue;
            }
            // Every chunk passes through DrawTableRows, so the header row repeats on each page a
            // list spans.
            var chunk = rows.Skip(i).Take(fit).ToList();
            y = DrawTableRows(gfx, chunk, x, y, w, color);
            i += chunk.Count;
        } while (i < rows.Count);
        return gfx;
    }

    double DrawSection(XGraphics gfx, string title, XColor color, double x, double y, double w)
    {
        gfx.DrawString(title, _header, new XSolidBrush(color),
            new XRect(x, y, w, 18), XStringFormats.CenterLeft);
        return y + 22;
    }

    double DrawTableRows(XGraphics gfx, List<TableAccess> rows, double x, double y, double w, XColor color)
    {
        // An empty list draws a placeholder and uses 20 points.
        if (!rows.Any())
        {
            gfx.DrawString("  (없음)", _body, new XSolidBrush(_fg), x + 8, y + 14);
            return y + 20;
        }

        // 헤더 행
        double col1 = w * 0.5, col2 = w * 0.3;
        // Columns split the width 50/30/20 for table name, access type and line number.
        gfx.DrawRectangle(new XSolidBrush(_bgMid), x, y, w, 18);
        gfx.DrawString("테이블명", _header, new XSolidBrush(color), x + 4, y + 14);
        gfx.DrawString("접근유형", _header, new XSolidBrush(color), x + col1 + 4, y + 14);
        gfx.DrawString("라인#", _header, new XSolidBrush(color), x + col1 + col2 + 4, y + 14);
        y += 20;

        foreach (var row in rows)
        {
            gfx.DrawString(row.TableName, _body, new XSolidBrush(_fg), x + 4, y + 13);
            gfx.DrawString(row.AccessType.ToString().ToUpper(), _body, new XSolidBrush(_fg), x + col1 + 4, y + 13);
            gfx.DrawString(row.LineNumber.ToString(), _body, new XSolidBrush(_fg), x + col1 + col2 + 4, y + 13);
            // Each row is 18 points tall, with its separator at y + 17, just above the next row.
            gfx.DrawLine(new XPen(XColor.FromArgb(65, 65, 85)), x, y + 17, x + w, y + 17);
            y += 18;
        }
        return y;
    }
}

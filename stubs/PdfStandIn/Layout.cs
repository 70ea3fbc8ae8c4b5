// Layout core shared by the iText 7 and iTextSharp stand-ins, written for ZalnoRix over PDFsharp 6.2.4.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PdfStandIn;

// A piece of paragraph text; a null face takes the paragraph's own.
internal sealed record Run(string Text, string? Face);

// Helvetica, Helvetica-Bold and Helvetica-Oblique, drawn with DejaVu Sans on Linux and Arial on Windows.
internal sealed class Fonts : IFontResolver
{
    /// <summary>
    /// Turns paragraphs, rules, images and tables into PDFsharp drawing on pages of one fixed size.
    /// Flow keeps the current page's XGraphics and a y cursor. Each Add measures with Height, calls
    /// Fit to start a new page when the content would pass the bottom margin (unless y is already
    /// at the top margin), then draws and moves y down. Paragraphs are wrapped into TextLines and
    /// fitted one line at a time, so they can split across pages. Tables are fitted row by row, and
    /// the header rows are drawn again after each break. Fonts becomes PDFsharp's global font
    /// resolver when it is first used, and maps the three Helvetica names onto system TrueType
    /// files.
    /// </summary>
    private static readonly string[] Names = { "Helvetica", "Helvetica-Bold", "Helvetica-Oblique" };
    private static readonly string[] Files = OperatingSystem.IsWindows()
        ? new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf" }
        : new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf" };
    private static readonly XFontStyleEx[] Styles = { XFontStyleEx.Regular, XFontStyleEx.Bold, XFontStyleEx.Italic };
    private static readonly ConcurrentDictionary<(string, double), XFont> Cache = new();

    static Fonts() => GlobalFontSettings.FontResolver = new Fonts();

    public static string Check(string name)
    {
        if (!Names.Contains(name))
        {
            throw new ArgumentException($"Font '{name}' is not available in the PDF stand-in.", nameof(name));
        }
        return name;
    }

    public static XFont Get(string name, double size)
    {
        return Cache.GetOrAdd((name, size), key => new XFont("Helvetica", key.Item2,
            Styles[Array.IndexOf(Names, key.Item1)], new XPdfFontOptions(PdfFontEncoding.Unicode)));
    }

    /// <summary>
    /// The family name is ignored, and bold takes precedence over italic, so a bold italic request
    /// gets the bold file; every family resolves to one of these three files.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        return new FontResolverInfo(Files[isBold ? 1 : isItalic ? 2 : 0]);
    }

    public byte[]? GetFont(string faceName)
    {
        string folder = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
            : "/usr/share/fonts/truetype/dejavu";
        return File.ReadAllBytes(Path.Combine(folder, faceName));
    }
}

internal abstract class Block
{
    public abstract double Height(XGraphics gfx, double width);

    public abstract void Draw(XGraphics gfx, double x, double y, double width);
}

internal sealed class TextLine
{
    public readonly List<(string Text, XFont Font, double Width)> Pieces = new();
    public double Width;
    public double Trailing;
}

// A paragraph: runs wrapped at spaces to the width, with a hard break at each "\n".
internal sealed class TextBlock : Block
{
    public readonly List<Run> Runs = new();
    public string Face = "Helvetica";
    public double Size = 12;
    public XColor Color = XColors.Black;
    public double Align; // 0 left, 0.5 centre, 1 right

    public double LineHeight => Size * 1.2;

    public List<TextLine> Lines(XGraphics gfx, double width)
    {
        var lines = new List<TextLine> { new TextLine() };
        foreach (Run run in Runs)
        {
            XFont font = Fonts.Get(run.Face ?? Face, Size);
            string[] parts = run.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    lines.Add(new TextLine());
                }
                foreach (string word in Regex.Split(parts[i], "(?<= )(?=[^ ])").Where(word => word.Length > 0))
                {
                    Place(gfx, lines, word, font, width);
                }
            }
        }
        if (lines.Count > 1 && lines[^1].Pieces.Count == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return lines;
    }

    // Puts a word (with its trailing spaces) on the last line, or on a new one; cuts words wider than a line.
    private static void Place(XGraphics gfx, List<TextLine> lines, string word, XFont font, double width)
    {
        double bare = gfx.MeasureString(word.TrimEnd(' '), font).Width;
        if (lines[^1].Pieces.Count > 0 && lines[^1].Width + bare > width)
        {
            lines.Add(new TextLine());
        }
        while (bare > width && word.TrimEnd(' ').Length > 1)
        {
            int n = word.Length - 1;
            while (n > 1 && gfx.MeasureString(word.Substring(0, n), font).Width > width)
            {
                n--;
            }
            Append(lines[^1], word.Substring(0, n), font, gfx.MeasureString(word.Substring(0, n), font).Width, 0);
            lines.Add(new TextLine());
            word = word.Substring(n);
            bare = gfx.MeasureString(word.TrimEnd(' '), font).Width;
        }
        double full = gfx.MeasureString(word, font).Width;
        Append(lines[^1], word, font, full, full - bare);
    }

    private static void Append(TextLine line, string text, XFont font, double width, double trailing)
    {
        line.Pieces.Add((text, font, width));
        line.Width += width;
        line.Trailing = trailing;
    }

    public override double Height(XGraphics gfx, double width) => Lines(gfx, width).Count * LineHeight;

    public override void Draw(XGraphics gfx, double x, double y, double width)
    {
        foreach (TextLine line in Lines(gfx, width))
        {
            DrawLine(gfx, line, x, y, width);
            y += LineHeight;
        }
    }

    // The text sits centred in the line's height, by the font's ascent and descent.
    public void DrawLine(XGraphics gfx, TextLine line, double x, double y, double width)
    {
        XFontMetrics metrics = Fonts.Get(Face, Size).Metrics;
        double ascent = Size * metrics.Ascent / metrics.UnitsPerEm;
        double baseline = y + (LineHeight - ascent - Size * Math.Abs(metrics.Descent) / metrics.UnitsPerEm) / 2 + ascent;
        x += (width - line.Width + line.Trailing) * Align;
        foreach (var piece in line.Pieces)
        {
            gfx.DrawString(piece.Text, piece.Font, new XSolidBrush(Color), x, baseline);
            x += piece.Width;
        }
    }
}

// A horizontal rule across the width, with a little space above and below.
internal sealed class RuleBlock(double thickness) : Block
{
    public override double Height(XGraphics gfx, double width) => thickness + 8;

    public override void Draw(XGraphics gfx, double x, double y, double width)
    {
        gfx.DrawLine(new XPen(XColors.Black, thickness), x, y + 4 + thickness / 2, x + width, y + 4 + thickness / 2);
    }
}

internal sealed class ImageBlock(XImage image) : Block
{
    public double? Width;

    public override double Height(XGraphics gfx, double width)
    {
        return Math.Min(Width ?? image.PointWidth, width) * image.PixelHeight / image.PixelWidth;
    }

    public override void Draw(XGraphics gfx, double x, double y, double width)
    {
        gfx.DrawImage(image, x, y, Math.Min(Width ?? image.PointWidth, width), Height(gfx, width));
    }
}

internal sealed class CellBox
{
    public readonly List<Block> Content = new();
    public int ColSpan = 1;
    public double Padding = 2;
    public XColor? Background;
    public XColor? Border = XColors.Black; // null: no border
    public bool Middle;

    public double Height(XGraphics gfx, double width) => 2 * Padding + Content.Sum(block => block.Height(gfx, width - 2 * Padding));

    public void Draw(XGraphics gfx, double x, double y, double width, double rowHeight)
    {
        if (Background is XColor background)
        {
            gfx.DrawRectangle(new XSolidBrush(background), x, y, width, rowHeight);
        }
        double top = y + Padding + (Middle ? (rowHeight - Height(gfx, width)) / 2 : 0);
        foreach (Block block in Content)
        {
            block.Draw(gfx, x + Padding, top, width - 2 * Padding);
            top += block.Height(gfx, width - 2 * Padding);
        }
        if (Border is XColor border)
        {
            gfx.DrawRectangle(new XPen(border, 0.5), x, y, width, rowHeight);
        }
    }
}

// Cells fill rows left to right; header rows repeat at the top of each page the table runs onto.
internal sealed class TableBlock(double[] weights)
{
    public double WidthPercent = 100;
    public double MarginTop;
    public readonly List<CellBox> Header = new();
    public readonly List<CellBox> Body = new();

    public List<List<CellBox>> Rows(List<CellBox> cells)
    {
        var rows = new List<List<CellBox>>();
        int used = 0;
        foreach (CellBox cell in cells)
        {
            if (used == 0)
            {
                rows.Add(new List<CellBox>());
            }
            rows[^1].Add(cell);
            used += cell.ColSpan;
            if (used >= weights.Length)
            {
                used = 0;
            }
        }
        return rows;
    }

    // Each cell of the row with its x offset and width.
    public IEnumerable<(CellBox Cell, double Offset, double Width)> Place(List<CellBox> row, double width)
    {
        double total = weights.Sum();
        int column = 0;
        double offset = 0;
        foreach (CellBox cell in row)
        {
            double span = weights.Skip(column).Take(cell.ColSpan).Sum() * width / total;
            yield return (cell, offset, span);
            column += cell.ColSpan;
            offset += span;
        }
    }
}

// Lays blocks down the page and starts a new page when a line, block or table row would cross the bottom margin.
internal sealed class Flow
{
    private readonly PdfDocument document = new();
    private readonly double pageWidth;
    private readonly double pageHeight;
    private double top = 36, right = 36, bottom = 36, left = 36;
    private XGraphics gfx;
    private double y;

    public Flow(double pageWidth, double pageHeight)
    {
        this.pageWidth = pageWidth;
        this.pageHeight = pageHeight;
        gfx = NewPage();
    }

    private double Width => pageWidth - left - right;

    // Called before any content is added.
    public void SetMargins(double top, double right, double bottom, double left)
    {
        (this.top, this.right, this.bottom, this.left, y) = (top, right, bottom, left, top);
    }

    private XGraphics NewPage()
    {
        PdfPage page = document.AddPage();
        page.Width = XUnit.FromPoint(pageWidth);
        page.Height = XUnit.FromPoint(pageHeight);
        y = top;
        return XGraphics.FromPdfPage(page);
    }

    private bool Fit(double height)
    {
        if (y + height <= pageHeight - bottom || y <= top)
        {
            return false;
        }
        gfx.Dispose();
        gfx = NewPage();
        return true;
    }

    public void Add(Block block)
    {
        double height = block.Height(gfx, Width);
        Fit(height);
        block.Draw(gfx, left, y, Width);
        y += height;
    }

    public void Add(TextBlock text)
    {
        foreach (TextLine line in text.Lines(gfx, Width))
        {
            Fit(text.LineHeight);
            text.DrawLine(gfx, line, left, y, Width);
            y += text.LineHeight;
        }
    }

    public void Add(TableBlock table)
    {
        double width = Width * table.WidthPercent / 100;
        double x = left + (Width - width) / 2;
        List<List<CellBox>> header = table.Rows(table.Header);
        List<List<CellBox>> body = table.Rows(table.Body);
        double RowHeight(List<CellBox> row)
        {
            return table.Place(row, width).Select(c => c.Cell.Height(gfx, c.Width)).DefaultIfEmpty(0).Max();
        }
        void DrawRow(List<CellBox> row)
        {
            double height = RowHeight(row);
            foreach (var c in table.Place(row, width))
            {
                c.Cell.Draw(gfx, x + c.Offset, y, c.Width, height);
            }
            y += height;
        }
        y += table.MarginTop;
        double headerHeight = header.Sum(RowHeight);
        bool headerDone = false;
        foreach (List<CellBox> row in body.Count > 0 ? body : new List<List<CellBox>> { new() })
        {
            if (Fit(RowHeight(row) + (headerDone ? 0 : headerHeight)) || !headerDone)
            {
                header.ForEach(DrawRow);
                headerDone = true;
            }
            DrawRow(row);
        }
    }

    public void Save(Stream stream)
    {
        gfx.Dispose();
        document.Save(stream, false);
        stream.Flush();
    }
}

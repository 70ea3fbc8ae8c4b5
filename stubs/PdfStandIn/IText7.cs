// Stand-in for the iText 7 members ZalnoRix uses, written for ZalnoRix over PDFsharp 6.2.4.
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfStandIn;

namespace iText.Kernel.Geom
{
    public sealed class PageSize
    {
        public static readonly PageSize A4 = new PageSize();
        internal readonly double Width = 595, Height = 842;

        private PageSize()
        {
        }
    }
}

namespace iText.Kernel.Pdf
{
    // Opens (and truncates) the file at once; the document is written into it when it is closed.
    public sealed class PdfWriter : IDisposable
    {
        internal readonly FileStream Stream;

        public PdfWriter(string filename) => Stream = new FileStream(filename, FileMode.Create, FileAccess.Write);

        public void Dispose() => Stream.Dispose();
    }

    public sealed class PdfDocument : IDisposable
    {
        private readonly PdfWriter writer;
        private bool closed;

        public PdfDocument(PdfWriter writer) => this.writer = writer;

        internal Flow? Flow { get; set; }

        /// <summary>
        /// Internal here, unlike iText's public PdfDocument.Close; callers close through
        /// Document.Close or Dispose.
        /// </summary>
        internal void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            (Flow ?? new Flow(595, 842)).Save(writer.Stream);
            writer.Dispose();
        }

        public void Dispose() => Close();
    }
}

namespace iText.Kernel.Colors
{
    public abstract class Color
    {
        internal readonly XColor Value;

        internal Color(XColor value) => Value = value;
    }

    public sealed class DeviceRgb : Color
    {
        public DeviceRgb(int r, int g, int b)
            : base(XColor.FromArgb(r, g, b))
        {
        }
    }

    public static class ColorConstants
    {
        public static readonly Color BLUE = new DeviceRgb(0, 0, 255);
        public static readonly Color GRAY = new DeviceRgb(128, 128, 128);
        public static readonly Color LIGHT_GRAY = new DeviceRgb(192, 192, 192);
        public static readonly Color RED = new DeviceRgb(255, 0, 0);
    }
}

namespace iText.Kernel.Font
{
    public sealed class PdfFont
    {
        internal readonly string Name;

        internal PdfFont(string name) => Name = name;
    }

    public static class PdfFontFactory
    {
        public static PdfFont CreateFont(string fontProgram) => new PdfFont(Fonts.Check(fontProgram));
    }
}

namespace iText.Kernel.Pdf.Canvas.Draw
{
    public sealed class SolidLine
    {
        internal readonly double LineWidth = 1;
    }
}

namespace iText.IO.Image
{
    public sealed class ImageData
    {
        internal readonly XImage Picture;

        internal ImageData(XImage picture) => Picture = picture;
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(string filename) => new ImageData(XImage.FromFile(filename));
    }
}

namespace iText.Layout.Borders
{
    // NO_BORDER is null, and it is the only border the callers set.
    public sealed class Border
    {
        public static readonly Border? NO_BORDER = null;

        private Border()
        {
        }
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT
    }

    // Relative column widths; the table spreads them over its width.
    public sealed class UnitValue
    {
        internal readonly float Value;

        private UnitValue(float value) => Value = value;

        public static UnitValue[] CreatePercentArray(float[] columnWidths) =>
            Array.ConvertAll(columnWidths, width => new UnitValue(width));
    }
}

namespace iText.Layout.Element
{
    using iText.IO.Image;
    using iText.Kernel.Colors;
    using iText.Kernel.Font;
    using iText.Kernel.Pdf.Canvas.Draw;
    using iText.Layout.Borders;
    using iText.Layout.Properties;

    public sealed class Text
    {
        internal readonly string Content;
        internal PdfFont? Font;

        public Text(string text) => Content = text;

        public Text SetFont(PdfFont font)
        {
            Font = font;
            return this;
        }
    }

    public sealed class Paragraph
    {
        internal readonly TextBlock Block = new TextBlock();

        public Paragraph()
        {
        }

        public Paragraph(string? text) => Add(text);

        public Paragraph Add(string? text)
        {
            Block.Runs.Add(new Run(text ?? "", null));
            return this;
        }

        public Paragraph Add(Text text)
        {
            Block.Runs.Add(new Run(text.Content, text.Font?.Name));
            return this;
        }

        public Paragraph SetFont(PdfFont font)
        {
            Block.Face = font.Name;
            return this;
        }

        public Paragraph SetFontSize(float fontSize)
        {
            Block.Size = fontSize;
            return this;
        }

        public Paragraph SetFontColor(Color fontColor)
        {
            Block.Color = fontColor.Value;
            return this;
        }

        public Paragraph SetTextAlignment(TextAlignment alignment)
        {
            Block.Align = alignment == TextAlignment.CENTER ? 0.5 : alignment == TextAlignment.RIGHT ? 1 : 0;
            return this;
        }
    }

    public sealed class Image
    {
        internal readonly ImageBlock Block;

        public Image(ImageData img) => Block = new ImageBlock(img.Picture);

        public Image SetWidth(float width)
        {
            Block.Width = width;
            return this;
        }
    }

    public sealed class LineSeparator
    {
        internal readonly RuleBlock Block;

        public LineSeparator(SolidLine lineDrawer) => Block = new RuleBlock(lineDrawer.LineWidth);
    }

    public sealed class Cell
    {
        internal readonly CellBox Box = new CellBox();

        public Cell()
        {
        }

        /// <summary>
        /// Any row span but 1 throws here, unlike iText, which lets a cell span rows.
        /// </summary>
        public Cell(int rowspan, int colspan)
        {
            if (rowspan != 1)
            {
                throw new NotSupportedException("The PDF stand-in spans columns only.");
            }
            Box.ColSpan = colspan;
        }

        public Cell Add(Paragraph element)
        {
            Box.Content.Add(element.Block);
            return this;
        }

        public Cell Add(Image element)
        {
            Box.Content.Add(element.Block);
            return this;
        }

        public Cell SetBorder(Border? border)
        {
            // A non-null border is ignored and the cell keeps its current border, unlike iText,
            // which applies it.
            Box.Border = border == null ? null : Box.Border;
            return this;
        }

        public Cell SetBackgroundColor(Color backgroundColor)
        {
            Box.Background = backgroundColor.Value;
            return this;
        }

        public Cell SetPadding(float padding)
        {
            Box.Padding = padding;
            return this;
        }
    }

    // Always as wide as the page allows.
    public sealed class Table
    {
        internal readonly TableBlock Block;

        public Table(UnitValue[] columnWidths) =>
            Block = new TableBlock(Array.ConvertAll(columnWidths, width => (double)width.Value));

        public Table UseAllAvailableWidth() => this;

        public Table SetMarginTop(float value)
        {
            Block.MarginTop = value;
            return this;
        }

        public Table AddHeaderCell(Cell headerCell)
        {
            Block.Header.Add(headerCell.Box);
            return this;
        }

        public Table AddCell(Cell cell)
        {
            Block.Body.Add(cell.Box);
            return this;
        }
    }
}

namespace iText.Layout
{
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf;
    using iText.Layout.Element;

    public sealed class Document
    {
        private readonly PdfDocument pdf;
        private readonly Flow flow;

        public Document(PdfDocument pdfDoc, PageSize pageSize)
        {
            pdf = pdfDoc;
            pdf.Flow = flow = new Flow(pageSize.Width, pageSize.Height);
        }

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin) =>
            flow.SetMargins(topMargin, rightMargin, bottomMargin, leftMargin);

        public void Add(Paragraph element) => flow.Add(element.Block);

        public void Add(Table element) => flow.Add(element.Block);

        public void Add(LineSeparator element) => flow.Add(element.Block);

        public void Close() => pdf.Close();
    }
}

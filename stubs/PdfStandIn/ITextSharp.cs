// Stand-in for the iTextSharp 5 members ZalnoRix uses, written for ZalnoRix over PDFsharp 6.2.4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfStandIn;

namespace iTextSharp.text
{
    /// <summary>
    /// Imitates iTextSharp 5 document, text and table classes by turning them into PdfStandIn
    /// blocks that a Flow lays out with PDFsharp, writing nothing to the stream until
    /// Document.Close.
    /// </summary>
    public sealed class Rectangle
    {
        public const int NO_BORDER = 0;

        internal readonly double Width, Height;

        internal Rectangle(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public Rectangle Rotate() => new Rectangle(Height, Width);
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842);
    }

    public static class Element
    {
        public const int ALIGN_LEFT = 0;
        public const int ALIGN_CENTER = 1;
        public const int ALIGN_RIGHT = 2;
        public const int ALIGN_MIDDLE = 5;
    }

    public sealed class BaseColor
    {
        public static readonly BaseColor BLACK = new BaseColor(0, 0, 0);
        public static readonly BaseColor GRAY = new BaseColor(128, 128, 128);
        public static readonly BaseColor LIGHT_GRAY = new BaseColor(192, 192, 192);
        public static readonly BaseColor WHITE = new BaseColor(255, 255, 255);

        internal readonly XColor Value;

        public BaseColor(int red, int green, int blue) => Value = XColor.FromArgb(red, green, blue);
    }

    public sealed class Font
    {
        internal static readonly Font Default = new Font("Helvetica", 12, BaseColor.BLACK);
        private readonly string name;
        private readonly float size;
        private readonly BaseColor color;

        internal Font(string name, float size, BaseColor color)
        {
            this.name = name;
            this.size = size;
            this.color = color;
        }

        internal TextBlock Block(string? text, int alignment)
        {
            var block = new TextBlock { Face = name, Size = size, Color = color.Value };
            block.Align = alignment == Element.ALIGN_CENTER ? 0.5 : alignment == Element.ALIGN_RIGHT ? 1 : 0;
            block.Runs.Add(new Run(text ?? "", null));
            return block;
        }
    }

    public static class FontFactory
    {
        /// <summary>
        /// A name other than Helvetica, Helvetica-Bold or Helvetica-Oblique throws
        /// ArgumentException here, whereas iTextSharp's FontFactory still returns a font for a name
        /// it does not know.
        /// </summary>
        public static Font GetFont(string fontname, float size, BaseColor? color = null) =>
            new Font(Fonts.Check(fontname), size, color ?? BaseColor.BLACK);
    }

    public sealed class Chunk
    {
        internal readonly string Content;

        public Chunk(string content) => Content = content;
    }

    public sealed class Phrase
    {
        private readonly string? text;
        private readonly Font font;

        public Phrase(string? text, Font font)
        {
            this.text = text;
            this.font = font;
        }

        internal TextBlock Block(int alignment) => font.Block(text, alignment);
    }

    public sealed class Paragraph
    {
        private readonly Phrase phrase;

        public Paragraph(string? str, Font? font = null) => phrase = new Phrase(str, font ?? Font.Default);

        public int Alignment { get; set; } = Element.ALIGN_LEFT;

        internal TextBlock Block() => phrase.Block(Alignment);
    }

    // Lays out as it goes and writes to the writer's stream on Close; the caller disposes the stream.
    public sealed class Document
    {
        private readonly Flow flow;

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            flow = new Flow(pageSize.Width, pageSize.Height);
            flow.SetMargins(marginTop, marginRight, marginBottom, marginLeft);
        }

        internal Stream? Output { get; set; }

        // The first page is started when the document is made.
        public void Open()
        {
        }

        public void Add(Paragraph element) => flow.Add(element.Block());

        public void Add(Chunk element) => flow.Add(Font.Default.Block(element.Content, Element.ALIGN_LEFT));

        public void Add(pdf.PdfPTable element) => flow.Add(element.Block());

        public void Close() => flow.Save(Output ?? throw new InvalidOperationException("PdfWriter.GetInstance was not called."));
    }
}

namespace iTextSharp.text.pdf
{
    public sealed class PdfWriter
    {
        private PdfWriter()
        {
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            document.Output = os;
            return new PdfWriter();
        }
    }

    public sealed class PdfPCell
    {
        private Phrase? phrase;

        public PdfPCell(Phrase phrase) => this.phrase = phrase;

        internal PdfPCell()
        {
        }

        public BaseColor? BackgroundColor { get; set; }

        public int HorizontalAlignment { get; set; } = Element.ALIGN_LEFT;

        /// <summary>
        /// Only ALIGN_MIDDLE changes placement in this stub; every other value, including
        /// iTextSharp's ALIGN_BOTTOM, keeps the content at the top of the cell.
        /// </summary>
        public int VerticalAlignment { get; set; }

        public float Padding { get; set; } = 2;

        public BaseColor BorderColor { get; set; } = BaseColor.BLACK;

        // 0 (Rectangle.NO_BORDER) draws none; any other value draws all four sides.
        public int Border { get; set; } = 15;

        internal CellBox Box()
        {
            var box = new CellBox
            {
                Padding = Padding,
                Background = BackgroundColor?.Value,
                Border = Border == Rectangle.NO_BORDER ? null : BorderColor.Value,
                Middle = VerticalAlignment == Element.ALIGN_MIDDLE
            };
            if (phrase != null)
            {
                box.Content.Add(phrase.Block(HorizontalAlignment));
            }
            return box;
        }

        // A copy of this (default) cell holding the phrase.
        internal PdfPCell With(Phrase phrase)
        {
            var cell = (PdfPCell)MemberwiseClone();
            cell.phrase = phrase;
            return cell;
        }
    }

    public sealed class PdfPTable
    {
        private readonly List<PdfPCell> cells = new();
        private float[] widths;

        public PdfPTable(int numColumns)
        {
            widths = new float[numColumns];
            Array.Fill(widths, 1f);
        }

        public float WidthPercentage { get; set; } = 80;

        public PdfPCell DefaultCell { get; } = new PdfPCell();

        /// <summary>
        /// A length mismatch throws ArgumentException here, where iTextSharp throws
        /// DocumentException.
        /// </summary>
        public void SetWidths(float[] relativeWidths)
        {
            if (relativeWidths.Length != widths.Length)
            {
                throw new ArgumentException("Wrong number of columns.", nameof(relativeWidths));
            }
            widths = relativeWidths;
        }

        public void AddCell(PdfPCell cell) => cells.Add(cell);

        public void AddCell(Phrase phrase) => cells.Add(DefaultCell.With(phrase));

        /// <summary>
        /// An unfinished last row is still drawn here, with the space of its missing cells left
        /// empty, while iTextSharp leaves out an incomplete row.
        /// </summary>
        internal TableBlock Block()
        {
            var table = new TableBlock(Array.ConvertAll(widths, width => (double)width)) { WidthPercent = WidthPercentage };
            table.Body.AddRange(cells.Select(cell => cell.Box()));
            return table;
        }
    }
}

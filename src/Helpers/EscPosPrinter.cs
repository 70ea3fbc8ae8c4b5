/*
 * Each print call clears one instance byte buffer in Header, then appends ESC/POS commands and
 * text to it. Send then ships the whole buffer over TCP or through the Windows spooler, chosen by
 * the saved connection type. Every text line is reduced to printable ASCII and cut or wrapped to
 * the column count. Concurrent calls on one instance would mix their bytes in the shared buffer.
 * The current settings are read at print time and decide the QR code, the drawer pulse and the
 * transport.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;

namespace ZalnoRix.Helpers
{
    // Composes ESC/POS sale and debt-payment receipts and sends them raw to a Windows print queue or a network printer.
    public class EscPosPrinter
    {
        /// <summary>
        /// Trimmed spooler queue name, or a host with an optional :port for network printing; if it
        /// is empty, Send throws before any output.
        /// </summary>
        private readonly string _printerName;
        /// <summary>
        /// Column count for every text line; zero or negative falls back to 32. At 42 or more
        /// columns the logo may be up to 576 dots wide, otherwise 384.
        /// </summary>
        private readonly int _width;
        private readonly List<byte> _buffer = new List<byte>();

        public EscPosPrinter(string printerName, int paperWidth)
        {
            _printerName = (printerName ?? string.Empty).Trim();
            _width = paperWidth > 0 ? paperWidth : 32;
        }

        /// <summary>
        /// Each item prints as its name, then a row with quantity x unit price on the left and
        /// UnitPrice * Quantity on the right; that line value excludes tax, while Subtotal shows
        /// TotalAmount minus TaxTotal.
        /// </summary>
        public void PrintReceipt(Sale sale, string businessName, string address, string phone, string footer, string currency, string logoPath)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            Settings settings = SettingsBLL.Instance.CurrentSettings;

            Header(businessName, address, phone, logoPath);
            Wrapped($"Receipt: {sale.ReceiptNumber}");
            Wrapped($"Date: {sale.SaleDate:yyyy-MM-dd HH:mm}");
            Wrapped($"Cashier: {sale.ProcessedBy}");
            if (sale.IsCredit && !string.IsNullOrWhiteSpace(sale.CustomerName)) Wrapped($"Customer: {sale.CustomerName}");
            Rule();

            foreach (SaleItem item in sale.Items ?? new List<SaleItem>())
            {
                Wrapped(item.ProductName);
                Row($"  {item.Quantity} x {Money(currency, item.UnitPrice)}", Money(currency, item.UnitPrice * item.Quantity));
            }
            Rule();

            Row("Subtotal", Money(currency, sale.SubTotal));
            Row("Tax", Money(currency, sale.TaxTotal));
            Bold(true);
            Row("TOTAL", Money(currency, sale.TotalAmount));
            Bold(false);
            // With no AmountGiven recorded, a credit sale shows 0 paid and any other sale shows
            // the full total as paid.
            Row($"Paid ({sale.PaymentMethod})", Money(currency, sale.AmountGiven ?? (sale.IsCredit ? 0m : sale.TotalAmount)));
            // HasDebt holds only for credit sales with money left owing. For example, a total of
            // 5000 with 2000 given prints Balance owed 3,000.00; otherwise the recorded change
            // prints, or 0 when there is none.
            if (sale.HasDebt) Row("Balance owed", Money(currency, sale.RemainingBalance));
            else Row("Change", Money(currency, sale.Change ?? 0m));
            Rule();

            Align(1);
            Wrapped(footer);
            if (settings.ShowQrInReceipt) QrCode(sale.ReceiptNumber);
            Finish(settings.AutoOpenCashDrawer);
            Send(settings);
        }

        /// <summary>
        /// The balance printed is debt.Balance as passed in, so the caller decides whether this
        /// payment is already deducted. This receipt never pulses the drawer and has no QR code.
        /// </summary>
        public void PrintDebtReceipt(Debt debt, decimal amountPaid, string method, string businessName, string address, string phone, string currency, string logoPath)
        {
            if (debt == null) throw new ArgumentNullException(nameof(debt));
            Settings settings = SettingsBLL.Instance.CurrentSettings;

            Header(businessName, address, phone, logoPath);
            Align(1);
            Bold(true);
            Line("PAYMENT RECEIPT");
            Bold(false);
            Align(0);
            Wrapped($"Date: {DateTime.Now:yyyy-MM-dd HH:mm}");
            Wrapped($"Customer: {debt.CustomerName}");
            Rule();
            Row("Amount paid", Money(currency, amountPaid));
            Row("Method", method);
            Bold(true);
            Row("Balance left", Money(currency, debt.Balance));
            Bold(false);
            Finish(false);
            Send(settings);
        }

        private void Header(string businessName, string address, string phone, string logoPath)
        {
            // Header must run first on every receipt; clearing here drops any bytes left from the
            // previous one, including one that threw midway.
            _buffer.Clear();
            Raw(0x1B, 0x40, 0x1B, 0x74, 0x00); // ESC @: initialise, ESC t 0: code page 437
            Align(1);
            if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            {
                try
                {
                    // A logo that fails to decode is logged and skipped, so the receipt still
                    // prints.
                    _buffer.AddRange(LogoRaster(logoPath, _width >= 42 ? 576 : 384));
                }
                catch (Exception ex)
                {
                    Logger.Error("EscPosPrinter: logo skipped", ex);
                }
            }
            Bold(true);
            Wrapped(businessName);
            Bold(false);
            Wrapped(address);
            Wrapped(phone);
            Align(0);
            Rule();
        }

        private void Finish(bool openDrawer)
        {
            if (openDrawer) Raw(0x1B, 0x70, 0x00, 0x19, 0xFA); // ESC p: drawer pulse on pin 2
            Raw(0x1B, 0x64, 0x04, 0x1D, 0x56, 0x01); // ESC d 4: feed, GS V 1: cut
        }

        private void QrCode(string data)
        {
            byte[] text = Encoding.ASCII.GetBytes(Clean(data));
            int size = text.Length + 3;
            Raw(0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00); // model 2
            Raw(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x06); // module size 6
            Raw(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31); // error correction M
            // Store-data command: its two-byte length, low byte first, counts the data plus the
            // three bytes 0x31, 0x50, 0x30 that follow it. "RCPT-000042" is 11 bytes, so size 14
            // gives 0x0E, 0x00.
            Raw(0x1D, 0x28, 0x6B, (byte)(size % 256), (byte)(size / 256), 0x31, 0x50, 0x30);
            _buffer.AddRange(text);
            Raw(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30); // print it
        }

        private void Bold(bool on) => Raw(0x1B, 0x45, (byte)(on ? 1 : 0));

        private void Align(int mode) => Raw(0x1B, 0x61, (byte)mode);

        private void Raw(params byte[] bytes) => _buffer.AddRange(bytes);

        private void Rule() => Line(new string('-', _width));

        private void Line(string text)
        {
            string clean = Clean(text);
            _buffer.AddRange(Encoding.ASCII.GetBytes(clean.Length > _width ? clean.Substring(0, _width) : clean));
            _buffer.Add(0x0A);
        }

        /// <summary>
        /// Right-aligns the right text and cuts the left so at least one space separates them. With
        /// width 32 and right "N1,500.00" (9 chars), room is 22: left is cut to 22 chars and padded
        /// to 23, giving exactly 32. A right part of 32 or more fills the line and the left part
        /// vanishes.
        /// </summary>
        private void Row(string left, string right)
        {
            left = Clean(left);
            right = Clean(right);
            if (right.Length > _width) right = right.Substring(0, _width);
            int room = Math.Max(0, _width - right.Length - 1);
            if (left.Length > room) left = left.Substring(0, room);
            Line(left.PadRight(_width - right.Length) + right);
        }

        /// <summary>
        /// Breaks at the last space at or before the width, so words split only when a single word
        /// exceeds the line. Null or blank text prints nothing. With width 10, "Thank you for
        /// shopping" prints "Thank you", "for", "shopping".
        /// </summary>
        private void Wrapped(string text)
        {
            string rest = Clean(text).Trim();
            while (rest.Length > _width)
            {
                int cut = rest.LastIndexOf(' ', _width);
                if (cut <= 0) cut = _width;
                Line(rest.Substring(0, cut).TrimEnd());
                rest = rest.Substring(cut).TrimStart();
            }
            if (rest.Length > 0) Line(rest);
        }

        /// <summary>
        /// Invariant culture with N2 gives thousand separators and two decimals, and the currency
        /// goes directly in front: ("₦", 1500m) gives "₦1,500.00", which Clean prints as
        /// "N1,500.00".
        /// </summary>
        private static string Money(string currency, decimal amount) => currency + amount.ToString("N2", CultureInfo.InvariantCulture);

        // Printable ASCII only (code page 437 agrees there): accents dropped, ₦ -> N, € -> EUR, £ -> GBP, anything else -> ?
        private static string Clean(string text)
        {
            var result = new StringBuilder();
            // FormD splits an accented letter into its base letter plus a combining mark. The base
            // letter passes the ASCII test and the mark matches no branch, so it is dropped; é
            // prints as e.
            foreach (char c in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
            {
                if (c >= ' ' && c <= '~') result.Append(c);
                else if (c == '₦') result.Append('N');
                else if (c == '€') result.Append("EUR");
                else if (c == '£') result.Append("GBP");
                else if (char.IsWhiteSpace(c)) result.Append(' ');
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) result.Append('?');
            }
            return result.ToString();
        }

        /// <summary>
        /// Any connection type other than "Network", compared case-insensitively, goes to the
        /// spooler, including the "USB" default.
        /// </summary>
        private void Send(Settings settings)
        {
            if (string.IsNullOrEmpty(_printerName)) throw new InvalidOperationException("No receipt printer is set.");
            byte[] data = _buffer.ToArray();
            if (string.Equals(settings.PrinterConnectionType, "Network", StringComparison.OrdinalIgnoreCase)) SendNetwork(data);
            else SendSpooler(data);
        }

        /// <summary>
        /// An optional numeric :port suffix is split off: "printer-host:9101" connects to port
        /// 9101, and a bare host uses 9100. A suffix that is not a number leaves the whole name as
        /// the host.
        /// </summary>
        private void SendNetwork(byte[] data)
        {
            string host = _printerName;
            int port = 9100;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int parsed))
            {
                port = parsed;
                host = host.Substring(0, colon);
            }
            using (var client = new TcpClient())
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                try
                {
                    // Connecting is bounded by the 5-second token; a timeout becomes an
                    // IOException, while other connect errors propagate unchanged.
                    client.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    throw new IOException($"Printer {host}:{port} did not answer within 5 seconds.");
                }
                client.SendTimeout = 5000;
                client.GetStream().Write(data, 0, data.Length);
                client.Client.Shutdown(SocketShutdown.Send);
            }
        }

        // Windows only: raw bytes through the spooler queue named _printerName.
        private void SendSpooler(byte[] data)
        {
            // Once the printer is open, its handle is always closed in finally. A failed page
            // start or a partial write still ends the page and the document before throwing.
            if (!OpenPrinter(_printerName, out IntPtr handle, IntPtr.Zero)) throw SpoolerError("OpenPrinter");
            try
            {
                var doc = new DocInfo { DocName = "ZalnoRix Receipt", DataType = "RAW" };
                if (StartDocPrinter(handle, 1, doc) == 0) throw SpoolerError("StartDocPrinter");
                bool ok = StartPagePrinter(handle) && WritePrinter(handle, data, data.Length, out int written) && written == data.Length;
                // The error is built before EndPagePrinter and EndDocPrinter run, so
                // Marshal.GetLastWin32Error still reports the failing call.
                Exception error = ok ? null : SpoolerError("WritePrinter");
                EndPagePrinter(handle);
                EndDocPrinter(handle);
                if (error != null) throw error;
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        private Exception SpoolerError(string step) => new Win32Exception(Marshal.GetLastWin32Error(), $"Printer '{_printerName}': {step} failed");

        // WPF only (kept apart so nothing else loads WPF): decodes the logo and thresholds it to a GS v 0 raster.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] LogoRaster(string path, int maxDots)
        {
            BitmapSource image;
            using (FileStream stream = File.OpenRead(path))
            {
                // OnLoad decodes the whole image while the stream is open, so the frame stays
                // usable after the file closes.
                image = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            }
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int srcW = bgra.PixelWidth, srcH = bgra.PixelHeight;
            var pixels = new byte[srcW * srcH * 4];
            bgra.CopyPixels(pixels, srcW * 4, 0);

            // Wider images are scaled down to maxDots keeping their aspect ratio; narrower ones
            // stay at native size. Rows pack 8 dots per byte, rounded up. A 1000x500 logo with
            // maxDots 384 gives w=384, h=192, rowBytes=48.
            int w = Math.Min(srcW, maxDots), h = Math.Max(1, srcH * w / srcW), rowBytes = (w + 7) / 8;
            var result = new List<byte> { 0x1D, 0x76, 0x30, 0x00, (byte)(rowBytes % 256), (byte)(rowBytes / 256), (byte)(h % 256), (byte)(h / 256) };
            var raster = new byte[rowBytes * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = ((y * srcH / h) * srcW + x * srcW / w) * 4;
                    int luma = (pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000;
                    // A dot is black only if the pixel is at least half opaque and its weighted
                    // luma is dark. Bits fill from the most significant bit, so x=0 sets 0x80 of
                    // byte 0 and x=9 sets 0x40 of byte 1.
                    if (pixels[i + 3] >= 128 && luma < 128) raster[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
            result.AddRange(raster);
            return result.ToArray();
        }

        /// <summary>
        /// Sequential Unicode layout matching the DOC_INFO_1 structure passed at level 1 to
        /// StartDocPrinterW; leaving OutputFile null sends the job to the queue's port rather than
        /// a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string DocName;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv")]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv")]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr printer);
    }
}

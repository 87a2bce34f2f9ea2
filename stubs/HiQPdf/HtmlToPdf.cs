// Stand-in for HiQPdf (the classic HTML to PDF renderer, Windows only and not served by any registry here).
// Only the members Informe.cs calls. It does not render HTML: it writes a plain PDF holding the HTML's text lines,
// the header on the pages that display it and the page-number footer, on pages of the given size and orientation.
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HiQPdf
{
    public enum PdfPageOrientation { Portrait, Landscape }

    public enum PdfTextHAlign { Left, Right }

    public class PdfPageSize
    {
        public static readonly PdfPageSize A4 = new PdfPageSize(595, 842);
        public float Width { get; }
        public float Height { get; }
        public PdfPageSize(float width, float height) { Width = width; Height = height; }
    }

    public class PdfMargins
    {
        public float Left, Right, Top, Bottom;
        public PdfMargins(float allMargins) { Left = Right = Top = Bottom = allMargins; }
    }

    public abstract class PdfPageElement { }

    public class PdfHtml : PdfPageElement
    {
        public string Html { get; }
        /// <summary>
        /// baseUrl is ignored in this stub, while HiQPdf resolves the HTML's relative image and
        /// style sheet URLs against it.
        /// </summary>
        public PdfHtml(string html, string baseUrl) { Html = html; }
    }

    public class PdfText : PdfPageElement
    {
        public float X { get; }
        public float Y { get; }
        public string Text { get; }
        public Font Font { get; }
        public PdfTextHAlign HorizontalAlign { get; set; }
        /// <summary>
        /// Never read in this stub, which only names the standard Helvetica and Times-Roman fonts
        /// without embedding them; HiQPdf embeds the system font when this is set.
        /// </summary>
        public bool EmbedSystemFont { get; set; }
        public PdfText(float x, float y, string text, Font font) { X = x; Y = y; Text = text; Font = font; }
    }

    /// <summary>Header or footer: elements repeated on every page.</summary>
    public class PdfRepeatCanvas
    {
        public bool Enabled { get; set; }
        public float Height { get; set; }
        internal readonly List<PdfPageElement> Elements = new List<PdfPageElement>();
        public void Layout(PdfPageElement element) { Elements.Add(element); }
    }

    public class PdfDocumentControl
    {
        public PdfPageOrientation PageOrientation { get; set; }
        public PdfPageSize PageSize { get; set; } = PdfPageSize.A4;
        public PdfMargins Margins { get; set; } = new PdfMargins(0);
        public PdfRepeatCanvas Header { get; } = new PdfRepeatCanvas();
        public PdfRepeatCanvas Footer { get; } = new PdfRepeatCanvas();
    }

    public class PdfPage
    {
        public bool DisplayHeader { get; set; } = true;
    }

    public class PdfPageCreatingParams
    {
        public PdfPage PdfPage { get; }
        public int PdfPageNumber { get; }
        public PdfPageCreatingParams(PdfPage page, int number) { PdfPage = page; PdfPageNumber = number; }
    }

    public delegate void PdfPageCreatingDelegate(PdfPageCreatingParams eventParams);

    public class HtmlToPdf
    {
        private const float FontSize = 10, Leading = 12;

        public PdfDocumentControl Document { get; } = new PdfDocumentControl();
        /// <summary>
        /// Never read in this stub, while in HiQPdf it is the license serial number.
        /// </summary>
        public string SerialNumber { get; set; }
        public event PdfPageCreatingDelegate PageCreatingEvent;

        /// <summary>
        /// baseUrl is ignored here, as in PdfHtml.
        /// </summary>
        public byte[] ConvertHtmlToMemory(string html, string baseUrl)
        {
            var doc = Document;
            bool landscape = doc.PageOrientation == PdfPageOrientation.Landscape;
            float width = landscape ? doc.PageSize.Height : doc.PageSize.Width;
            float height = landscape ? doc.PageSize.Width : doc.PageSize.Height;
            float headerHeight = doc.Header.Enabled ? doc.Header.Height : 0;
            float footerHeight = doc.Footer.Enabled ? doc.Footer.Height : 0;
            float textWidth = width - doc.Margins.Left - doc.Margins.Right;
            int lineChars = Math.Max(1, (int)(textWidth / (FontSize * 0.5f)));
            int linesPerPage = Math.Max(1, (int)((height - doc.Margins.Top - doc.Margins.Bottom - headerHeight - footerHeight) / Leading));

            var lines = Wrap(TextLines(html), lineChars);
            int pageCount = Math.Max(1, (lines.Count + linesPerPage - 1) / linesPerPage);

            var contents = new List<string>();
            for (int n = 1; n <= pageCount; n++)
            {
                var page = new PdfPage();
                PageCreatingEvent?.Invoke(new PdfPageCreatingParams(page, n));
                var sb = new StringBuilder();
                float top = height - doc.Margins.Top;
                if (doc.Header.Enabled && page.DisplayHeader)
                {
                    float y = top - FontSize;
                    foreach (var element in doc.Header.Elements.OfType<PdfHtml>())
                        foreach (var line in Wrap(TextLines(element.Html), lineChars).Take((int)(headerHeight / Leading)))
                        {
                            sb.Append(Show("F1", FontSize, doc.Margins.Left, y, line));
                            y -= Leading;
                        }
                }
                float bodyY = top - headerHeight - FontSize;
                foreach (var line in lines.Skip((n - 1) * linesPerPage).Take(linesPerPage))
                {
                    sb.Append(Show("F1", FontSize, doc.Margins.Left, bodyY, line));
                    bodyY -= Leading;
                }
                if (doc.Footer.Enabled)
                {
                    float footerTop = doc.Margins.Bottom + footerHeight;
                    foreach (var text in doc.Footer.Elements.OfType<PdfText>())
                    {
                        float size = text.Font?.SizeInPoints ?? FontSize;
                        string s = text.Text.Replace("{CrtPage}", n.ToString()).Replace("{PageCount}", pageCount.ToString());
                        float x = doc.Margins.Left + text.X;
                        if (text.HorizontalAlign == PdfTextHAlign.Right)
                            x = width - doc.Margins.Right - s.Length * size * 0.5f;
                        // Only Helvetica or Times-Roman is drawn, chosen by whether the font name
                        // contains Times, whereas HiQPdf draws with the Font given.
                        string font = (text.Font?.OriginalFontName ?? text.Font?.Name ?? "").Contains("Times") ? "F2" : "F1";
                        sb.Append(Show(font, size, x, footerTop - text.Y - size, s));
                    }
                }
                contents.Add(sb.ToString());
            }
            return Write(contents, width, height);
        }

        /// <summary>The text of the HTML, one entry per block (paragraph, line break, table row...).</summary>
        private static List<string> TextLines(string html)
        {
            string text = Regex.Replace(html ?? "", @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|h[1-6]|li|table|thead|tbody|ul|ol)\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]\s*>", "  ", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", ""));
            return text.Split('\n').Select(l => Regex.Replace(l, @"[ \u00a0]{3,}", "  ").Trim()).Where(l => l.Length > 0).ToList();
        }

        private static List<string> Wrap(List<string> lines, int chars)
        {
            var result = new List<string>();
            foreach (var line in lines)
            {
                string rest = line;
                while (rest.Length > chars)
                {
                    int cut = rest.LastIndexOf(' ', chars);
                    if (cut <= 0) cut = chars;
                    result.Add(rest.Substring(0, cut).TrimEnd());
                    rest = rest.Substring(cut).TrimStart();
                }
                result.Add(rest);
            }
            return result;
        }

        private static string Show(string font, float size, float x, float y, string text)
        {
            string escaped = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            return FormattableString.Invariant($"BT /{font} {size:0.##} Tf {x:0.##} {y:0.##} Td ({escaped}) Tj ET\n");
        }

        /// <summary>Writes the PDF: catalog, page tree, two standard fonts, then one page and one content stream per page.</summary>
        private static byte[] Write(List<string> contents, float width, float height)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var winAnsi = Encoding.GetEncoding(1252);
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", contents.Select((c, i) => $"{5 + 2 * i} 0 R"))}] /Count {contents.Count} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding /WinAnsiEncoding >>",
            };
            for (int i = 0; i < contents.Count; i++)
            {
                objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width:0.##} {height:0.##}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + 2 * i} 0 R >>"));
                objects.Add($"<< /Length {winAnsi.GetByteCount(contents[i])} >>\nstream\n{contents[i]}endstream");
            }
            using var ms = new MemoryStream();
            void Put(string s) { var b = winAnsi.GetBytes(s); ms.Write(b, 0, b.Length); }
            Put("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(ms.Position);
                Put($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            long xref = ms.Position;
            Put($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) Put($"{offset:D10} 00000 n \n");
            Put($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return ms.ToArray();
        }
    }
}

using HiQPdf;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace ApiObjects
{
    #region .: Clase Recepcion DataReport :.
    /// <summary>
    /// Clase con los datos recibidos
    /// </summary>
    public class DataReport
    {
        /// <summary>
        /// Código Html
        /// </summary>
        [Required]
        public string html;
        /// <summary>
        /// Orientación del informe: Landscape o Valor distinto
        /// </summary>
        [Required]
        public string orientation;
        /// <summary>
        /// Formato del Informe
        /// </summary>
        [Required]
        public string format;
        /// <summary>
        /// Cabecera
        /// </summary>
        public string header;
    }
    #endregion
    /// <summary>
    /// Set _html, _orientation and _header before calling convertPDF. They are read only at
    /// conversion time.
    /// </summary>
    public class Informe
    {
        // Variables con los datos recibidos
        public string _html { get; set; }
        public string _orientation { get; set; }
        public string _format { get; set; }
        public string _header { get; set; }
        /// <summary>
        /// Constructora
        /// </summary>
        public Informe() { }

        /// <summary>
        /// Metodo que genera el pdf final
        /// </summary>
        /// <returns></returns>
        public async Task<byte[]> convertPDF()
        {
            // create HTML to PDF converter
            HtmlToPdf htmlToPdfConverter = new HtmlToPdf();
            // Options must come first, because SetHeader and SetFooter read PageOrientation and
            // PageSize.
            SetOptions(htmlToPdfConverter.Document, _format, _orientation);
            SetHeader(htmlToPdfConverter.Document, _header);
            SetFooter(htmlToPdfConverter.Document);
            // All four margins are set to 5 only after the header and footer are built, so those
            // width calculations see the earlier margins.
            htmlToPdfConverter.Document.Margins = new PdfMargins(5);
            // The handler hides the header on the first page only.
            htmlToPdfConverter.PageCreatingEvent += new PdfPageCreatingDelegate(htmlToPdfConverter_PageCreatingEvent);

            // Serial number of the converter. Should be set with license key that you buy.
            htmlToPdfConverter.SerialNumber = "<HIQPDF_SERIAL_NUMBER>";

            // convert HTML to PDF - from memory to memory
            return htmlToPdfConverter.ConvertHtmlToMemory(_html, "");
        }

        #region .: Eventos del pdf :.
        /// <summary>
        /// Runs before each page is created. Page numbers start at 1.
        /// </summary>
        void htmlToPdfConverter_PageCreatingEvent(PdfPageCreatingParams eventParams)
        {
            // This method is called before a PDF page is created in the PDF document being generated.

            PdfPage pdfPage = eventParams.PdfPage;
            int pdfPageNumber = eventParams.PdfPageNumber;

            // Page 1 never shows the header, even when _header was supplied.
            if (pdfPageNumber == 1)
            {
                // disable the header for first PDF page
                pdfPage.DisplayHeader = false;
            }
        }

        #endregion

        #region .:Métodos de configuración de conversión:.

        private void SetHeader(PdfDocumentControl htmlToPdfDocument, string cadHeader)
        {
            htmlToPdfDocument.Header.Enabled = true;
            // The header band is 40 points high and the footer band 22.
            htmlToPdfDocument.Header.Height = 40;

            float pageWidth = htmlToPdfDocument.PageOrientation == PdfPageOrientation.Portrait ?
                htmlToPdfDocument.PageSize.Width : htmlToPdfDocument.PageSize.Height;
            float headerWidth = pageWidth - htmlToPdfDocument.Margins.Left -
                htmlToPdfDocument.Margins.Right;
            float headerHeight = htmlToPdfDocument.Header.Height;
            // A null header leaves the band enabled but empty.
            if (cadHeader != null)
            {
                PdfHtml html = new PdfHtml(cadHeader, null);
                htmlToPdfDocument.Header.Layout(html);
            }

        }

        private void SetFooter(PdfDocumentControl htmlToPdfDocument)
        {
            htmlToPdfDocument.Footer.Enabled = true;
            htmlToPdfDocument.Footer.Height = 22;

            float pageWidth = htmlToPdfDocument.PageOrientation == PdfPageOrientation.Portrait ?
                htmlToPdfDocument.PageSize.Width : htmlToPdfDocument.PageSize.Height;
            float footerWidth = pageWidth - htmlToPdfDocument.Margins.Left -
                htmlToPdfDocument.Margins.Right;
            float footerHeight = htmlToPdfDocument.Footer.Height;

            // create a text element for page number
            System.Drawing.Font pageNumberingFont = new System.Drawing.Font(new System.Drawing.FontFamily("Times New Roman"), 8, GraphicsUnit.Point);
            // Placed at x 5, y 10 (22 - 12) inside the footer. {CrtPage} and {PageCount} are
            // replaced on each page during conversion.
            PdfText pageNumberingText = new PdfText(5, footerHeight - 12, "Página {CrtPage} de {PageCount}", pageNumberingFont);
            pageNumberingText.HorizontalAlign = PdfTextHAlign.Right;
            pageNumberingText.EmbedSystemFont = true;
            // add the text element to PDF footer
            htmlToPdfDocument.Footer.Layout(pageNumberingText);
        }

        private void SetOptions(PdfDocumentControl htmlToPdfDocument,  string format, string orientation)
        {
            // The comparison is exact and case-sensitive. "landscape", null or any other value
            // gives portrait.
            if (orientation == "Landscape")
            {
                htmlToPdfDocument.PageOrientation = PdfPageOrientation.Landscape;
            }
            else
            {
                htmlToPdfDocument.PageOrientation = PdfPageOrientation.Portrait;
            }
            // The page size is always A4.
            htmlToPdfDocument.PageSize = PdfPageSize.A4;
        }
        #endregion
    }
}

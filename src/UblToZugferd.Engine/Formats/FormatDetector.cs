using System;
using System.Text;

namespace UblToZugferd.Engine.Formats
{
    /// <summary>
    /// Fast structural sniffing to determine which format a byte array is.
    /// Does NOT validate XML schema compliance — that is the library's job at load time.
    /// </summary>
    public static class FormatDetector
    {
        // PDF magic bytes: %PDF-
        private static readonly byte[] PdfMagic = { 0x25, 0x50, 0x44, 0x46, 0x2D };

        // UTF-8 BOM, sometimes prepended to XML
        private const int Utf8BOMLength = 3;

        public static InvoiceFormat Detect(byte[] data)
        {
            // The PDF check runs before any text decoding, so a PDF is never classified by strings
            // that happen to appear in its bytes.
            if (IsPdf(data)) return InvoiceFormat.ZugferdPdf;

            var text = DecodeXmlPreamble(data);

            // CII must be tested before UBL because the "<Invoice" test below is a prefix match
            // and also hits any element name that starts with "Invoice".
            if (text.IndexOf("CrossIndustryInvoice", StringComparison.Ordinal) >= 0)
                return InvoiceFormat.Cii;

            if (text.IndexOf(":Invoice-2", StringComparison.Ordinal) >= 0
                || text.IndexOf(":CreditNote-2", StringComparison.Ordinal) >= 0
                || text.IndexOf("<Invoice", StringComparison.Ordinal) >= 0
                || text.IndexOf("<CreditNote", StringComparison.Ordinal) >= 0)
                return InvoiceFormat.Ubl;

            // Auto here means "unrecognised"; InvoiceReader treats a detected Auto as an error and
            // throws. Empty input also ends here, since it decodes to an empty string.
            return InvoiceFormat.Auto;
        }

        // PDF files always start with the ASCII bytes "%PDF-"
        private static bool IsPdf(byte[] data)
        {
            if (data.Length < PdfMagic.Length) return false;
            for (int i = 0; i < PdfMagic.Length; i++)
                if (data[i] != PdfMagic[i]) return false;
            return true;
        }

        private static string DecodeXmlPreamble(byte[] data)
        {
            // Only a UTF-8 BOM is skipped. A UTF-16 document decodes to text that none of the
            // searches above match.
            var offset = (data.Length >= Utf8BOMLength
                          && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                ? Utf8BOMLength
                : 0;

            // only inspect the first 4 KiB to stay fast even for large files
            var len = Math.Min(4096, data.Length - offset);
            // Example: a 10,000-byte file with a BOM gives offset 3 and len 4096, so bytes 3 to
            // 4098 are read. A cut inside a multi-byte character only produces a replacement char,
            // which is harmless for the substring search. A root element past this window is not
            // found.
            return Encoding.UTF8.GetString(data, offset, len);
        }
    }
}

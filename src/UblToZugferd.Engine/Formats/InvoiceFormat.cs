namespace UblToZugferd.Engine.Formats
{
    /// <summary>
    /// The representations an invoice can be exchanged as.
    ///
    /// Two XML wire formats exist in parallel (the same underlying business
    /// payload can be forwarded in either):
    ///   Ubl  – OASIS UBL 2.1 Invoice  (used by Peppol BIS 3.0, XRechnung UBL, Svefaktura)
    ///   Cii  – UN/CEFACT Cross Industry Invoice  (used by Factur-X, ZUGFeRD 2.x, XRechnung CII)
    ///
    /// ZugferdPdf adds the PDF/A-3 embedding layer, which this engine detects but does not process.
    /// </summary>
    public enum InvoiceFormat
    {
        /// <summary>Detect format from content heuristics (magic bytes + XML root element name).</summary>
        Auto,

        /// <summary>OASIS UBL 2.1 XML (Peppol BIS 3.0, XRechnung UBL, Svefaktura).</summary>
        Ubl,

        /// <summary>UN/CEFACT Cross-Industry Invoice XML (Factur-X, ZUGFeRD 2.x, XRechnung CII).</summary>
        Cii,

        /// <summary>ZUGFeRD / Factur-X PDF/A-3 with embedded XML.</summary>
        ZugferdPdf
    }
}

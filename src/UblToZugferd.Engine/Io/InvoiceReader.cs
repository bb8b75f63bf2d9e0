using System;
using System.IO;
using s2industries.ZUGFeRD;
using UblToZugferd.Engine.Formats;

namespace UblToZugferd.Engine.Io
{
    /// <summary>
    /// Loads a source invoice (UBL XML or CII XML) into the shared
    /// <see cref="InvoiceDescriptor"/> model provided by s2industries.ZUGFeRD.
    ///
    /// This is a thin wrapper around InvoiceDescriptor.Load. We add an explicit
    /// format hint so that callers with known input types can skip re-detection.
    /// </summary>
    public static class InvoiceReader
    {
        public static InvoiceDescriptor Read(byte[] data, InvoiceFormat format = InvoiceFormat.Auto)
        {
            // Detection can still yield Auto, which reaches the default branch below.
            if (format == InvoiceFormat.Auto)
                format = FormatDetector.Detect(data);

            switch (format)
            {
                case InvoiceFormat.Ubl:
                // Load is given no format, so the library tells UBL and CII apart on its own.
                case InvoiceFormat.Cii:
                {
                    // This wraps the caller's array without copying it; read-only so the library
                    // cannot modify the caller's bytes.
                    using var stream = new MemoryStream(data, writable: false);
                    return InvoiceDescriptor.Load(stream);
                }
                case InvoiceFormat.ZugferdPdf:
                    throw new NotSupportedException(
                        "Reading a ZUGFeRD PDF requires the UblToZugferd.Pdf package. " +
                        "The XML-only engine reads UBL and CII XML.");
                default:
                    throw new NotSupportedException(
                        "Could not detect the invoice format. Expected UBL XML or CII XML.");
            }
        }

        /// <summary>
        /// The whole file is loaded into memory before parsing.
        /// </summary>
        public static InvoiceDescriptor ReadFile(string path, InvoiceFormat format = InvoiceFormat.Auto)
            => Read(File.ReadAllBytes(path), format);
    }
}

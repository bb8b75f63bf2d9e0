using System;
using System.IO;
using s2industries.ZUGFeRD;
using UblToZugferd.Engine.Formats;
using UblToZugferd.Engine.Io;

namespace UblToZugferd.Engine
{
    /// <summary>
    /// High-level entry points that read any supported invoice representation and
    /// write any supported XML representation.
    ///
    /// This is the XML-only engine: it reads and writes UBL and CII. ZUGFeRD PDF input
    /// and output are rejected with a <see cref="NotSupportedException"/> that points to
    /// the separate UblToZugferd.Pdf package.
    ///
    /// All conversion directions go through s2industries.ZUGFeRD's InvoiceDescriptor,
    /// which is the shared semantic model for both UBL and CII:
    ///
    ///   UBL XML  --load-->  InvoiceDescriptor  --save(Ubl)-->  UBL XML
    ///   CII XML  --load-->  InvoiceDescriptor  --save(Cii)-->  CII XML
    ///
    /// A document received in one format can be forwarded in the other. Because the
    /// library exposes a single InvoiceDescriptor entity, consumers never need to know
    /// which format the source document arrived in.
    ///
    /// UBL output is always written with <see cref="Profile.XRechnung"/>; CII output uses
    /// the profile from <see cref="XmlConversionOptions"/> (default <see cref="Profile.Basic"/>).
    /// The version defaults to ZUGFeRD 2.3.
    /// </summary>
    public static class InvoiceConverter
    {
        /// <summary>
        /// Reads <paramref name="input"/> into the library's shared <see cref="InvoiceDescriptor"/>
        /// entity. This is the entry point for applications that want direct access to the domain
        /// model — e.g. to enrich fields before re-serializing — without going through a file.
        /// </summary>
        /// <param name="input">Raw bytes of a UBL 2.x XML or UN/CEFACT CII XML.</param>
        /// <param name="sourceFormat">Hint for the source format, or <see cref="InvoiceFormat.Auto"/>
        /// to detect it from the bytes.</param>
        public static InvoiceDescriptor Read(byte[] input, InvoiceFormat sourceFormat = InvoiceFormat.Auto)
            => InvoiceReader.Read(input, sourceFormat);

        /// <summary>
        /// Serializes a previously-loaded <see cref="InvoiceDescriptor"/> to UBL or CII.
        /// PDF output is handled by the UblToZugferd.Pdf package.
        /// </summary>
        public static byte[] Write(
            InvoiceDescriptor descriptor,
            InvoiceFormat target,
            XmlConversionOptions? options = null)
        {
            // A null options value means CII is written as Basic and both formats as Version23.
            options ??= XmlConversionOptions.Default;

            // Passing Auto as the target is not an output format and falls through to the final
            // throw.
            return target switch
            {
                InvoiceFormat.Ubl
                    => InvoiceWriter.WriteUbl(descriptor, options.Version),

                InvoiceFormat.Cii
                    => InvoiceWriter.WriteCii(descriptor, options.Profile, options.Version),

                InvoiceFormat.ZugferdPdf
                    => throw new NotSupportedException(
                        "PDF output requires the UblToZugferd.Pdf package. The XML-only engine writes UBL and CII."),

                _ => throw new NotSupportedException(
                    $"'{target}' is not a valid output format.")
            };
        }

        /// <summary>
        /// Detects the source format automatically and converts to the requested XML
        /// representation (UBL or CII). To produce a ZUGFeRD PDF, use the UblToZugferd.Pdf package.
        /// </summary>
        public static byte[] Convert(
            byte[] input,
            InvoiceFormat target,
            InvoiceFormat sourceFormat = InvoiceFormat.Auto,
            XmlConversionOptions? options = null)
        {
            // A Ubl or Cii hint leads to the same library Load call, so a wrong hint between the
            // two does not matter. The hint only skips detection and decides whether PDF or
            // unknown input is rejected.
            var descriptor = Read(input, sourceFormat);
            return Write(descriptor, target, options);
        }

        /// <summary>
        /// Convenience wrapper that reads from and writes to the file system.
        /// The output directory is created if it does not exist yet.
        /// </summary>
        public static void ConvertFile(
            string inputPath,
            string outputPath,
            InvoiceFormat target,
            InvoiceFormat sourceFormat = InvoiceFormat.Auto,
            XmlConversionOptions? options = null)
        {
            var input = File.ReadAllBytes(inputPath);
            // Conversion runs before any directory is created, so failed input leaves nothing
            // behind on disk.
            var output = Convert(input, target, sourceFormat, options);

            // GetFullPath turns a bare name like "out.xml" into a path under the current
            // directory. The null/empty check covers root paths, where GetDirectoryName returns
            // null.
            var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            File.WriteAllBytes(outputPath, output);
        }

        /// <summary>Standard file extension to assign to a converted file.</summary>
        public static string DefaultExtension(InvoiceFormat target) => target switch
        {
            InvoiceFormat.Ubl       => ".ubl.xml",
            InvoiceFormat.Cii       => ".cii.xml",
            InvoiceFormat.ZugferdPdf => ".pdf",
            _                       => ".out"
        };
    }
}

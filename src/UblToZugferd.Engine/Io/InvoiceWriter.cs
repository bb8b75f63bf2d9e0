using System.IO;
using s2industries.ZUGFeRD;

namespace UblToZugferd.Engine.Io
{
    /// <summary>
    /// Serializes a parsed/constructed <see cref="InvoiceDescriptor"/> to one of the
    /// supported XML formats:
    ///
    ///   CII  ->  written with the requested profile (default <see cref="Profile.Basic"/>)
    ///   UBL  ->  always written with <see cref="Profile.XRechnung"/>
    /// </summary>
    public static class InvoiceWriter
    {
        /// <summary>
        /// Writes the invoice as UN/CEFACT CII XML with the specified ZUGFeRD profile.
        /// Defaults to <see cref="Profile.Basic"/>.
        /// </summary>
        public static byte[] WriteCii(
            InvoiceDescriptor descriptor,
            Profile profile = Profile.Basic,
            ZUGFeRDVersion version = ZUGFeRDVersion.Version23)
        {
            using var stream = new MemoryStream();
            descriptor.Save(
                stream,
                version,
                profile,
                ZUGFeRDFormats.CII,
                null);
            // ToArray returns every written byte regardless of the stream's current Position.
            return stream.ToArray();
        }

        /// <summary>
        /// Writes the invoice as UBL XML.
        /// The profile is always <see cref="Profile.XRechnung"/>.
        /// </summary>
        public static byte[] WriteUbl(
            InvoiceDescriptor descriptor,
            ZUGFeRDVersion version = ZUGFeRDVersion.Version23)
        {
            using var stream = new MemoryStream();
            descriptor.Save(
                stream,
                version,
                Profile.XRechnung,
                ZUGFeRDFormats.UBL,
                null);
            return stream.ToArray();
        }
    }
}

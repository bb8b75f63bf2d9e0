using s2industries.ZUGFeRD;

namespace UblToZugferd.Engine
{
    /// <summary>
    /// Options for serializing a parsed invoice to an XML representation.
    /// </summary>
    public sealed class XmlConversionOptions
    {
        /// <summary>
        /// Each access creates a fresh instance, so changing a property on Default never affects
        /// later callers.
        /// </summary>
        public static XmlConversionOptions Default => new XmlConversionOptions();

        /// <summary>
        /// The ZUGFeRD profile to stamp on CII output. Defaults to <see cref="Profile.Basic"/>.
        /// </summary>
        public Profile Profile { get; set; } = Profile.Basic;

        /// <summary>
        /// ZUGFeRD/CII version to write. Defaults to <see cref="ZUGFeRDVersion.Version23"/>.
        /// </summary>
        public ZUGFeRDVersion Version { get; set; } = ZUGFeRDVersion.Version23;
    }
}

/*
 * Bundles the settings for one conversion: the ZUGFeRD profile and version (Basic and 2.3 by
 * default), plus theme and template; ToXmlOptions passes on only the profile and version.
 */
using UblToZugferd.Engine;

namespace UblToZugferd.Pdf;

public sealed class ConversionOptions
{
    /// <summary>
    /// Returns a fresh instance on each access, so changing it never affects other callers.
    /// </summary>
    public static ConversionOptions Default => new();

    public s2industries.ZUGFeRD.Profile Profile { get; set; } = s2industries.ZUGFeRD.Profile.Basic;

    public s2industries.ZUGFeRD.ZUGFeRDVersion Version { get; set; } = s2industries.ZUGFeRD.ZUGFeRDVersion.Version23;

    public InvoiceTheme Theme { get; set; } = InvoiceTheme.Default;

    public IInvoiceTemplate Template { get; set; } = new StandardInvoiceTemplate();

    public XmlConversionOptions ToXmlOptions()
    {
        return new XmlConversionOptions { Profile = Profile, Version = Version };
    }
}

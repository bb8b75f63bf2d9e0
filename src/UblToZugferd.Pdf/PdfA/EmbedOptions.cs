using s2industries.ZUGFeRD;

namespace UblToZugferd.PdfA;

/// <summary>How the invoice XML is written and described when it is embedded.</summary>
public sealed class EmbedOptions
{
    /// <summary>
    /// Returns a new instance on every read, so changing one leaves the default untouched.
    /// </summary>
    public static EmbedOptions Default => new();

    public Profile Profile { get; set; } = Profile.Basic;

    public ZUGFeRDVersion Version { get; set; } = ZUGFeRDVersion.Version23;
}

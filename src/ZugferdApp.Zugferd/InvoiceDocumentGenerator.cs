using ZugferdApp.Core.Domain;
using UblToZugferd.Engine.Io;
using UblToZugferd.Pdf;
using UblToZugferd.Pdf.Io;
using s2industries.ZUGFeRD;

namespace ZugferdApp.Zugferd;

/// <summary>The bytes of a generated invoice in both delivery forms.</summary>
public sealed record InvoiceDocuments(byte[] Pdf, byte[] Xml);

/// <summary>
/// Produces the finished invoice documents in the structured e-invoicing format.
/// </summary>
public static class InvoiceDocumentGenerator
{
    /// <summary>ZUGFeRD 2.3, the format version written.</summary>
    public const ZUGFeRDVersion TargetVersion = ZUGFeRDVersion.Version23;

    /// <summary>The Basic profile.</summary>
    public const Profile TargetProfile = Profile.Basic;

    /// <summary>
    /// Generates the PDF/A-3 document and the CII XML from one invoice, sharing one
    /// descriptor so their figures cannot diverge.
    /// </summary>
    public static InvoiceDocuments Generate(Invoice invoice, InvoiceTheme? theme = null)
    {
        // One descriptor feeds both outputs, so the PDF and the XML carry the same figures.
        var descriptor = InvoiceDescriptorMapper.ToDescriptor(invoice);
        var options = BuildOptions(invoice, theme);
        return new InvoiceDocuments(
            Pdf: PdfInvoiceWriter.WritePdf(descriptor, options),
            Xml: InvoiceWriter.WriteCii(descriptor, options.Profile, options.Version));
    }

    /// <summary>
    /// The CII XML alone.
    /// </summary>
    public static byte[] GenerateXml(Invoice invoice) => InvoiceWriter.WriteCii(
        InvoiceDescriptorMapper.ToDescriptor(invoice),
        TargetProfile,
        TargetVersion);

    /// <summary>
    /// Generates the XRechnung UBL XML: the same descriptor, serialised
    /// with the XRechnung-required fields set.
    /// </summary>
    /// <exception cref="InvoiceMappingException">The invoice cannot be mapped (incl. missing e-mail addresses).</exception>
    public static byte[] GenerateXRechnungXml(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Both addresses are checked before mapping, because each becomes an EM electronic
        // address.
        if (string.IsNullOrWhiteSpace(invoice.Seller.Email))
        {
            throw new InvoiceMappingException(
                "The company email address is required for XRechnung.");
        }
        if (string.IsNullOrWhiteSpace(invoice.Buyer.Email))
        {
            throw new InvoiceMappingException(
                "The customer email address is required for XRechnung.");
        }

        var descriptor = InvoiceDescriptorMapper.ToDescriptor(invoice);
        // Set only on this fresh descriptor, so the CII and PDF output never carry this process
        // id.
        descriptor.BusinessProcess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";
        descriptor.SetSellerElectronicAddress(
            invoice.Seller.Email.Trim(), ElectronicAddressSchemeIdentifiers.EM);
        descriptor.SetBuyerElectronicAddress(
            invoice.Buyer.Email.Trim(), ElectronicAddressSchemeIdentifiers.EM);
        // Only the version is passed. The UBL writer is given no profile.
        return InvoiceWriter.WriteUbl(descriptor, TargetVersion);
    }

    /// <summary>
    /// Applies the invoice language, footer text and logo to the theme and builds the options.
    /// </summary>
    private static ConversionOptions BuildOptions(Invoice invoice, InvoiceTheme? theme)
    {
        var resolved = theme ?? InvoiceTheme.Default;
        resolved.Culture = InvoiceCulture(invoice.Language);
        // Footer and logo always replace what the theme carried, even with null.
        resolved.FooterText = invoice.FooterText;
        resolved.LogoPath = invoice.LogoPath;
        return new ConversionOptions
        {
            Profile = TargetProfile,
            Version = TargetVersion,
            Theme = resolved,
        };
    }

    /// <summary>
    /// The culture matching the invoice language, so derived number text agrees with the
    /// invoice's own language setting.
    /// </summary>
    private static string InvoiceCulture(string? language)
    {
        // A null language means "de". Unknown languages pass through lower-cased, e.g. "IT"
        // becomes "it".
        var normalised = (language ?? "de").ToLowerInvariant();
        return normalised switch
        {
            "de" => "de-DE",
            "fr" => "fr-FR",
            "en" => "en-GB",
            _ => normalised,
        };
    }
}

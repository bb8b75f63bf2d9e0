/*
 * Builds a SEPA credit-transfer QR code as PNG bytes for EUR invoices. It returns null when the
 * currency differs, the cleaned seller name is empty, the cleaned IBAN is shorter than 15
 * characters or nothing is due. Clean and CleanIban normalise each field before the fields are
 * joined into the newline-separated payload.
 */
using System.Globalization;
using QRCoder;

namespace UblToZugferd.Pdf;

internal static class EpcQrCodeBuilder
{
    public static byte[]? TryCreate(InvoiceViewModel invoice, bool omitAmount = false)
    {
        if (!string.Equals(invoice.Currency, "EUR", StringComparison.OrdinalIgnoreCase)) return null;
        var name = Clean(invoice.Seller.Name, 70);
        var iban = CleanIban(invoice.Iban);
        if (name.Length == 0 || iban.Length < 15 || invoice.DuePayable <= 0) return null;
        var payload = string.Join("\n", new[]
        {
            "BCD",
            "002",
            "1",
            "SCT",
            Clean(invoice.Bic, 11).ToUpperInvariant(),
            name,
            iban,
            omitAmount ? string.Empty : "EUR" + invoice.DuePayable.ToString("0.00", CultureInfo.InvariantCulture),
            string.Empty,
            string.Empty,
            Clean("Invoice " + invoice.Number, 140),
            string.Empty
        });
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(12);
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "de89 3704-00" becomes "DE89370400".
    /// </summary>
    private static string CleanIban(string value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string Clean(string value, int maxLength)
    {
        var result = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        while (result.Contains("  ", StringComparison.Ordinal)) result = result.Replace("  ", " ", StringComparison.Ordinal);
        return result.Length <= maxLength ? result : result[..maxLength];
    }
}

/*
 * Formats the next invoice number from the company's counter and moves that counter on after a
 * number is issued. Next only reads the counter, so Advance must be called with the issued number
 * to move on.
 */
using System.Globalization;
using ZugferdApp.Core.Domain;

namespace ZugferdApp.Core.Numbering;

public static class InvoiceNumbering
{
    /// <summary>The number the next finalised invoice gets: prefix + counter padded to NumberPadding digits.</summary>
    public static string Next(Company company)
    {
        ArgumentNullException.ThrowIfNull(company);
        // Counter 42 with prefix RE- and padding 6 gives RE-000042. A counter wider than the
        // padding is not cut.
        return company.InvoiceNumberPrefix + company.NextInvoiceNumber.ToString(CultureInfo.InvariantCulture).PadLeft(company.NumberPadding, '0');
    }

    /// <summary>Moves the counter past the number just issued.</summary>
    public static void Advance(Company company, string usedNumber)
    {
        ArgumentNullException.ThrowIfNull(company);
        // A number without the current prefix falls back to its trailing digits, so "X-17" gives
        // 17.
        var digits = usedNumber.StartsWith(company.InvoiceNumberPrefix, StringComparison.Ordinal)
            ? usedNumber[company.InvoiceNumberPrefix.Length..]
            : new string(usedNumber.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        // NumberStyles.None rejects signs and spaces. The counter only moves forward, so a lower
        // or unparsable number leaves it unchanged.
        if (long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var used) && used >= company.NextInvoiceNumber)
        {
            company.NextInvoiceNumber = used + 1;
        }
    }
}

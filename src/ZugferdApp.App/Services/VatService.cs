using ZugferdApp.App.ViewModels;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.App.Services;

/// <summary>The VAT choices of the company and how a choice is put on an invoice line.</summary>
public sealed class VatService
{
    public IReadOnlyList<VatTreatmentOption> GetOptions(Company company) => VatTreatmentOption.For(company);

    /// <summary>A new line starts with the company's default treatment and rate.</summary>
    public void ApplyCompanyDefault(InvoiceLine line, Company company)
    {
        // Both arguments are required; null throws ArgumentNullException before the line is
        // changed.
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(company);
        line.VatTreatment = company.DefaultVatTreatment;
        line.VatPercent = company.DefaultVatPercent;
    }

    public VatTreatmentOption? FindOption(InvoiceLine line, IEnumerable<VatTreatmentOption> options)
        => VatTreatmentOption.Match(options, line.VatTreatment, line.VatPercent);

    /// <summary>Puts the chosen treatment and rate on the line; a reason is kept only where the treatment needs one.</summary>
    public void ApplyOption(InvoiceLine line, VatTreatmentOption option)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(option);
        line.VatTreatment = option.Treatment;
        line.VatPercent = option.Percent;
        // A reason left over from an earlier treatment is cleared when the new treatment needs
        // none; otherwise the existing reason is kept.
        if (!VatRules.For(option.Treatment).RequiresExemptionReasonText)
        {
            line.ExemptionReason = null;
        }
    }
}

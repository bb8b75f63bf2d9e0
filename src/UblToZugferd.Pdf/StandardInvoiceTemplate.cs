/*
 * Renders an invoice or credit note onto A4 pages through QuestPDF's fluent layout, taking figures
 * and parties from InvoiceViewModel and colours, fonts, labels and feature switches from
 * InvoiceTheme. Compose resolves one culture from the theme and hands it to every section that
 * formats dates, quantities or amounts, so all numbers on the page follow the same conventions.
 * The sections stack top to bottom as header band, party cards, line table, totals and payment
 * area, with a footer on each page. Each section is a static method that only writes into the
 * container it is given. The helpers Money and Num do all number formatting.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace UblToZugferd.Pdf;

/// <summary>
/// Holds no state: every input arrives through Compose's parameters, so one instance can compose
/// any number of documents.
/// </summary>
public sealed class StandardInvoiceTemplate : IInvoiceTemplate
{
    /// <summary>
    /// Defines a single page template, and QuestPDF flows the content column onto as many A4 pages
    /// as the content needs.
    /// </summary>
    public void Compose(IDocumentContainer document, InvoiceViewModel model, InvoiceTheme theme)
    {
        // An empty or unknown culture name falls back to invariant formatting rather than failing
        // the render.
        var culture = ResolveCulture(theme.Culture);

        document.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(theme.PageMarginMm, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontFamily(theme.FontFamily).FontSize(theme.BaseFontSize).FontColor(theme.TextColor));

            page.Content().Column(root =>
            {
                // Sections are separated by 12 points and appear in the order they are added
                // below.
                root.Spacing(12);
                root.Item().Element(c => HeaderBand(c, model, theme, culture));
                root.Item().Element(c => Parties(c, model, theme));
                root.Item().Element(c => LineTable(c, model, theme, culture));
                root.Item().Element(c => Totals(c, model, theme, culture));
                root.Item().Element(c => PaymentSection(c, model, theme, culture));
            });

            page.Footer().Element(c => Footer(c, theme));
        });
    }

    /// <summary>
    /// Builds a brand-coloured band with two parts: a flexible left column holding the title,
    /// number and optional buyer reference, and a fixed 78 mm right column holding the logo or
    /// seller name above the dates.
    /// </summary>
    private static void HeaderBand(IContainer container, InvoiceViewModel model, InvoiceTheme theme, CultureInfo culture)
    {
        // Invariant upper-casing keeps the title independent of the thread culture; a label
        // "Invoice" becomes "INVOICE".
        var title = (model.IsCreditNote ? theme.Label("credit_note") : theme.Label("invoice")).ToUpperInvariant();

        container.Background(theme.BrandColor).Padding(14).Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text(title).FontSize(22).Bold().FontColor(theme.HeaderTextColor);
                col.Item().PaddingTop(2).Text($"{theme.Label("invoice_no")} {model.Number}").FontSize(11).FontColor(theme.HeaderTextColor);
                if (!string.IsNullOrWhiteSpace(model.BuyerReference))
                {
                    col.Item().PaddingTop(3).Text($"{theme.Label("buyer_ref")}: {model.BuyerReference}").FontSize(9).FontColor(theme.HeaderTextColor);
                }
            });

            row.ConstantItem(78, Unit.Millimetre).Column(col =>
            {
                // Because of the file check, a logo path that is set but points to a missing file
                // falls back to the seller name in bold.
                if (!string.IsNullOrWhiteSpace(theme.LogoPath) && File.Exists(theme.LogoPath))
                {
                    col.Item().AlignRight().Height(theme.LogoMaxHeightMm, Unit.Millimetre).Image(theme.LogoPath).FitHeight();
                }
                else
                {
                    col.Item().AlignRight().Text(model.Seller.Name).FontColor(theme.HeaderTextColor).Bold();
                }

                col.Item().PaddingTop(8).Element(c => HeaderDateBlock(c, model, theme, culture));
            });
        });
    }

    /// <summary>
    /// Nests a 72 mm right-aligned block inside the 78 mm column, and prints dates in the culture's
    /// short date pattern ("d").
    /// </summary>
    private static void HeaderDateBlock(IContainer container, InvoiceViewModel model, InvoiceTheme theme, CultureInfo culture)
    {
        container.AlignRight().Width(72, Unit.Millimetre).Column(col =>
        {
            col.Spacing(3);
            // A missing date makes the ?. chain yield null, and HeaderDateRow then skips that row.
            HeaderDateRow(col, theme, theme.Label("date"), model.IssueDate?.ToString("d", culture));
            HeaderDateRow(col, theme, theme.Label("due_date"), model.DueDate?.ToString("d", culture));
            HeaderDateRow(col, theme, theme.Label("delivery_date"), model.DeliveryDate?.ToString("d", culture));
        });
    }

    /// <summary>
    /// Label and value share the row roughly 1.35 to 1, so the label gets the wider part. Values
    /// that are only whitespace are skipped along with null ones.
    /// </summary>
    private static void HeaderDateRow(ColumnDescriptor col, InvoiceTheme theme, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        col.Item().Row(row =>
        {
            row.RelativeItem(1.35f).Text(label).FontSize(9).FontColor(theme.HeaderTextColor);
            row.RelativeItem().AlignRight().Text(value).FontSize(9).FontColor(theme.HeaderTextColor);
        });
    }

    /// <summary>
    /// The seller and buyer cards get equal widths with 12 points between them.
    /// </summary>
    private static void Parties(IContainer container, InvoiceViewModel model, InvoiceTheme theme)
    {
        container.Row(row =>
        {
            row.Spacing(12);
            row.RelativeItem().Element(c => PartyCard(c, theme, model.Seller));
            row.RelativeItem().Element(c => PartyCard(c, theme, model.Buyer));
        });
    }

    private static void PartyCard(IContainer container, InvoiceTheme theme, PartyView party)
    {
        container.Background(theme.CardColor).Padding(10).Column(col =>
        {
            col.Item().Text(party.Name).Bold();
            foreach (var line in party.AddressLines)
            {
                col.Item().Text(line).FontColor(theme.MutedColor);
            }

            if (!string.IsNullOrWhiteSpace(party.VatId))
            {
                col.Item().PaddingTop(2).Text($"{theme.Label("vat")}: {party.VatId}").FontColor(theme.MutedColor);
            }

            // Only non-blank contact fields are joined, so a party with just an email shows that
            // email alone, and a party with none adds no line.
            if (theme.ShowContactBlock)
            {
                var contact = string.Join("  ·  ", new[]
                {
                    party.ContactName,
                    party.ContactEmail,
                    party.ContactPhone
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (contact.Length > 0)
                {
                    col.Item().PaddingTop(2).Text(contact).FontSize(8).FontColor(theme.MutedColor);
                }
            }
        });
    }

    /// <summary>
    /// Uses five columns: a fixed 24-point column for the line number, then description, quantity,
    /// unit price and total sharing the rest in the ratio 3.2 : 1.1 : 1.4 : 1.4. Every row must
    /// supply exactly five cells, because cells fill left to right and a short row would shift the
    /// next one.
    /// </summary>
    private static void LineTable(IContainer container, InvoiceViewModel model, InvoiceTheme theme, CultureInfo culture)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(24);
                cols.RelativeColumn(3.2f);
                cols.RelativeColumn(1.1f);
                cols.RelativeColumn(1.4f);
                cols.RelativeColumn(1.4f);
            });

            // QuestPDF repeats this header on each page the table spans.
            table.Header(header =>
            {
                header.Cell().Element(c => HeaderCell(c, theme)).Text(theme.Label("line")).FontColor(theme.HeaderTextColor).Bold();
                header.Cell().Element(c => HeaderCell(c, theme)).Text(theme.Label("description")).FontColor(theme.HeaderTextColor).Bold();
                header.Cell().Element(c => HeaderCell(c, theme)).AlignRight().Text(theme.Label("qty")).FontColor(theme.HeaderTextColor).Bold();
                header.Cell().Element(c => HeaderCell(c, theme)).AlignRight().Text(theme.Label("unit_price")).FontColor(theme.HeaderTextColor).Bold();
                header.Cell().Element(c => HeaderCell(c, theme)).AlignRight().Text(theme.Label("line_total")).FontColor(theme.HeaderTextColor).Bold();
            });

            var index = 0;
            foreach (var line in model.Lines)
            {
                // Odd indices get the card colour. With stripes on, the second, fourth and later
                // even-numbered rows are shaded and the first row stays plain.
                var bg = theme.ZebraStripes && index % 2 == 1 ? theme.CardColor : null;
                table.Cell().Element(c => BodyCell(c, bg)).Text(line.Id);
                table.Cell().Element(c => BodyCell(c, bg)).Column(col =>
                {
                    col.Item().Text(line.Name);
                    if (theme.ShowProductDescriptions && !string.IsNullOrWhiteSpace(line.Description))
                    {
                        col.Item().Text(line.Description).FontSize(7.5f).FontColor(theme.MutedColor);
                    }
                });
                // Trim drops the trailing space when the unit is empty: quantity 2 with no unit
                // prints "2" rather than "2 ".
                table.Cell().Element(c => BodyCell(c, bg)).AlignRight().Text($"{Num(line.Quantity, culture)} {line.Unit}".Trim());
                table.Cell().Element(c => BodyCell(c, bg)).AlignRight().Text(Money(line.UnitPrice, model.Currency, culture));
                table.Cell().Element(c => BodyCell(c, bg)).AlignRight().Text(Money(line.LineTotal, model.Currency, culture));
                index++;
            }

            // Non-blank notes follow the lines as extra rows. The empty first cell keeps the
            // number column aligned, and the note spans the remaining four columns.
            foreach (var note in model.Notes.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                table.Cell().Element(c => BodyCell(c, null)).Text(string.Empty);
                table.Cell().ColumnSpan(4).Element(c => BodyCell(c, null)).Text(note).FontColor(theme.MutedColor);
            }
        });
    }

    /// <summary>
    /// Background is applied before padding, so the whole header cell, padding included, is
    /// brand-coloured.
    /// </summary>
    private static IContainer HeaderCell(IContainer c, InvoiceTheme theme) =>
        c.Background(theme.BrandColor).PaddingVertical(5).PaddingHorizontal(4);

    /// <summary>
    /// A null colour leaves the cell unshaded. Both branches use the same 4-point padding, so
    /// striped and plain rows line up.
    /// </summary>
    private static IContainer BodyCell(IContainer c, string? bg) =>
        bg is null
            ? c.PaddingVertical(4).PaddingHorizontal(4)
            : c.PaddingVertical(4).PaddingHorizontal(4).Background(bg);

    /// <summary>
    /// Lists the model's sums in a right-aligned 85 mm column in a fixed order: net basis,
    /// allowance, charge, VAT, grand total, prepaid and rounding, then the highlighted amount due.
    /// Optional rows appear only when their value is present and non-zero.
    /// </summary>
    private static void Totals(IContainer container, InvoiceViewModel model, InvoiceTheme theme, CultureInfo culture)
    {
        container.AlignRight().Width(85, Unit.Millimetre).Column(col =>
        {
            TotalRow(col, theme, theme.Label("tax_basis"), Money(model.LineTotal, model.Currency, culture));
            // Allowance is printed with a leading minus, and only when positive. Null or zero
            // hides the row.
            if (model.AllowanceTotal is { } allowance && allowance > 0)
            {
                TotalRow(col, theme, theme.Label("allowance"), "-" + Money(model.AllowanceTotal.Value, model.Currency, culture));
            }

            if (model.ChargeTotal is { } charge && charge > 0)
            {
                TotalRow(col, theme, theme.Label("charge"), Money(model.ChargeTotal.Value, model.Currency, culture));
            }

            // Adds one row per VAT entry, labelled with its rate through Num. Rate 19 gives the
            // label followed by "19%", and 7.5 gives "7.5%" in invariant culture.
            foreach (var vat in model.VatBreakdown)
            {
                TotalRow(col, theme, $"{theme.Label("vat")} {Num(vat.Percent, culture)}%", Money(vat.Amount, model.Currency, culture));
            }

            // Without a breakdown, the model's single tax total is shown instead, so a VAT row
            // appears either way.
            if (model.VatBreakdown.Count == 0)
            {
                TotalRow(col, theme, theme.Label("vat"), Money(model.TaxTotal, model.Currency, culture));
            }

            col.Item().PaddingVertical(3).LineHorizontal(0.75f).LineColor(theme.BrandColor);
            TotalRow(col, theme, theme.Label("grand_total"), Money(model.GrandTotal, model.Currency, culture), emphasize: false);

            if (model.Prepaid is { } prepaid && prepaid > 0)
            {
                TotalRow(col, theme, theme.Label("prepaid"), "-" + Money(prepaid, model.Currency, culture));
            }

            // Rounding shows for any non-zero value, positive or negative. Its sign comes from
            // Money rather than from a prefix.
            if (model.Rounding is { } rounding && rounding != 0)
            {
                TotalRow(col, theme, theme.Label("rounding"), Money(rounding, model.Currency, culture));
            }

            // Amount due sits in an accent-coloured box with header-coloured bold text, setting it
            // apart from the plain rows above.
            col.Item().PaddingTop(4).Background(theme.AccentColor).Padding(6).Row(row =>
            {
                row.RelativeItem().Text(theme.Label("amount_due")).FontColor(theme.HeaderTextColor).Bold();
                row.RelativeItem().AlignRight().Text(Money(model.DuePayable, model.Currency, culture)).FontColor(theme.HeaderTextColor).Bold();
            });
        });
    }

    /// <summary>
    /// With emphasize set, label and value grow 2 points above the base size and turn bold in the
    /// accent colour. Otherwise they keep the page's default text style.
    /// </summary>
    private static void TotalRow(ColumnDescriptor col, InvoiceTheme theme, string label, string value, bool emphasize = false)
    {
        col.Item().PaddingVertical(1).Row(row =>
        {
            var labelText = row.RelativeItem().Text(label);
            var valueText = row.RelativeItem().AlignRight().Text(value);
            if (emphasize)
            {
                labelText.FontSize(theme.BaseFontSize + 2).Bold().FontColor(theme.AccentColor);
                valueText.FontSize(theme.BaseFontSize + 2).Bold().FontColor(theme.AccentColor);
            }
        });
    }

    /// <summary>
    /// Draws nothing when there is neither a QR code nor a complete discount offer, which leaves
    /// the container empty.
    /// </summary>
    private static void PaymentSection(IContainer container, InvoiceViewModel model, InvoiceTheme theme, CultureInfo culture)
    {
        // The discount counts only when the theme supplies a positive percent together with all
        // three of deadline, discount amount and payable amount. If any one of these is missing,
        // the whole offer is dropped.
        var hasSkonto = theme.EarlyPaymentDiscountPercent > 0
                        && theme.EarlyPaymentDiscountDeadline.HasValue
                        && theme.EarlyPaymentDiscountAmount.HasValue
                        && theme.EarlyPaymentDiscountPayable.HasValue;

        // The QR builder is called only when the theme enables it, and it receives the discount
        // flag. A null result means no code is drawn.
        var qrBytes = theme.ShowPaymentQrCode ? EpcQrCodeBuilder.TryCreate(model, hasSkonto) : null;
        if (qrBytes is null && !hasSkonto)
        {
            return;
        }

        container
            .PaddingTop(4)
            .AlignLeft()
            .Column(col =>
            {
                col.Spacing(8);

                if (qrBytes is not null)
                {
                    col.Item().Text(theme.Label("scan_to_pay").ToUpperInvariant())
                        .FontSize(7)
                        .Bold()
                        .FontColor(theme.BrandColor)
                        .LetterSpacing(0.5f);
                    // The code image is fitted into a fixed 34 mm square.
                    col.Item().Width(34, Unit.Millimetre).Height(34, Unit.Millimetre)
                        .Image(qrBytes)
                        .FitArea();
                }

                if (hasSkonto)
                {
                    col.Item().Element(c => EarlyPaymentDiscount(c, model, theme, culture));
                }
            });
    }

    /// <summary>
    /// The null-forgiving reads below hold only because PaymentSection calls this after hasSkonto
    /// has confirmed every value. Both branches render the same three lines; the coloured variant
    /// adds a card background and 8-point padding, while the other uses only vertical padding.
    /// </summary>
    private static void EarlyPaymentDiscount(IContainer container, InvoiceViewModel model, InvoiceTheme theme, CultureInfo culture)
    {
        var percent = Num(theme.EarlyPaymentDiscountPercent, culture);
        var date = theme.EarlyPaymentDiscountDeadline!.Value.ToString("d", culture);
        var amount = Money(theme.EarlyPaymentDiscountAmount!.Value, model.Currency, culture);
        var payable = Money(theme.EarlyPaymentDiscountPayable!.Value, model.Currency, culture);
        var paymentInstruction = EarlyPaymentInstruction(date, payable, culture);

        var block = container.Width(92, Unit.Millimetre);
        if (theme.UseColoredEarlyPaymentDiscountBox)
        {
            block.Background(theme.CardColor).Padding(8).Column(col =>
            {
                col.Spacing(3);
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.Bold().FontColor(theme.AccentColor));
                    t.Span($"{percent} % {theme.Label("early_payment_discount")} {date}");
                });

                col.Item().Text(t =>
                {
                    t.Span($"{theme.Label("discount_amount")}: {amount}  ·  ");
                    t.Span($"{theme.Label("amount_due")}: {payable}").Bold();
                });

                // Instruction text is one point below the base size but never under 7: base 10
                // gives 9, and base 7 gives 7.
                col.Item().PaddingTop(2).Text(paymentInstruction)
                    .FontSize(Math.Max(7, theme.BaseFontSize - 1))
                    .Italic()
                    .FontColor(theme.MutedColor);
            });
        }
        else
        {
            block.PaddingVertical(4).Column(col =>
            {
                col.Spacing(3);
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.Bold().FontColor(theme.AccentColor));
                    t.Span($"{percent} % {theme.Label("early_payment_discount")} {date}");
                });

                col.Item().Text(t =>
                {
                    t.Span($"{theme.Label("discount_amount")}: {amount}  ·  ");
                    t.Span($"{theme.Label("amount_due")}: {payable}").Bold();
                });

                col.Item().PaddingTop(2).Text(paymentInstruction)
                    .FontSize(Math.Max(7, theme.BaseFontSize - 1))
                    .Italic()
                    .FontColor(theme.MutedColor);
            });
        }
    }

    /// <summary>
    /// Picks a sentence by the culture's lowercase two-letter language code. "de-AT" matches
    /// German, and the invariant culture, whose code is "iv", falls back to English like any
    /// unlisted language.
    /// </summary>
    private static string EarlyPaymentInstruction(string discountDate, string discountedAmount, CultureInfo culture)
    {
        return culture.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "de" => $"Bei Zahlung bis zum {discountDate} bitte {discountedAmount} eingeben.",
            "fr" => $"Pour un paiement avant le {discountDate}, saisissez {discountedAmount}.",
            _ => $"If paying by {discountDate}, enter {discountedAmount}."
        };
    }

    /// <summary>
    /// Footer text fills the left side, with null shown as empty. A fixed 60-point slot on the
    /// right shows the page label and "current / total" numbers, which QuestPDF fills in at render
    /// time.
    /// </summary>
    private static void Footer(IContainer container, InvoiceTheme theme)
    {
        container.Row(row =>
        {
            row.RelativeItem().Text(theme.FooterText ?? "").FontSize(7.5f).FontColor(theme.MutedColor);
            row.ConstantItem(60).AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(theme.MutedColor));
                t.Span($"{theme.Label("page")} ");
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    }

    /// <summary>
    /// Formats two decimals with the culture's group and decimal separators, then appends the
    /// currency code as given. 1234.5 with "EUR" gives "1,234.50 EUR" in invariant culture and
    /// "1.234,50 EUR" in de-DE.
    /// </summary>
    private static string Money(decimal value, string currency, CultureInfo culture) =>
        value.ToString("N2", culture) + " " + currency;

    /// <summary>
    /// Whole values print without decimals and others with up to four, rounding anything beyond
    /// that: 3.00 gives "3", 2.5 gives "2.5", and 1.23456 gives "1.2346".
    /// </summary>
    private static string Num(decimal value, CultureInfo culture) =>
        value == decimal.Truncate(value) ? value.ToString("0.##", culture) : value.ToString("0.####", culture);

    /// <summary>
    /// The CultureNotFoundException raised for an unknown name is caught, so a misspelt name
    /// renders with invariant formatting instead of aborting the document.
    /// </summary>
    private static CultureInfo ResolveCulture(string? name)
    {
        try
        {
            return string.IsNullOrWhiteSpace(name) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}

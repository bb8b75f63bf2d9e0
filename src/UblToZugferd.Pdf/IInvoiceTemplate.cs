/*
 * Contract for drawing an invoice view model and theme into a QuestPDF document.
 */
using QuestPDF.Infrastructure;

namespace UblToZugferd.Pdf;

public interface IInvoiceTemplate
{
    void Compose(IDocumentContainer document, InvoiceViewModel model, InvoiceTheme theme);
}

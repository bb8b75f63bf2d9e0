using QRCoder;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using s2industries.ZUGFeRD;

using UblToZugferd.Pdf;

namespace UblToZugferd.Pdf;

public interface IInvoiceTemplate
{
    void Compose(IDocumentContainer document, InvoiceViewModel model, InvoiceTheme theme);
}

// Converts an invoice between UBL, CII and ZUGFeRD PDF with the UblToZugferd libraries.
// Usage: dotnet run --project examples/ConvertInvoice -- <input> <ubl|cii|pdf> <output> [theme.json]
using UblToZugferd.Engine.Formats;
using UblToZugferd.Pdf;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: ConvertInvoice <input> <ubl|cii|pdf> <output> [theme.json]");
    return 1;
}

var target = args[1].ToLowerInvariant() switch
{
    "ubl" => InvoiceFormat.Ubl,
    "cii" => InvoiceFormat.Cii,
    "pdf" => InvoiceFormat.ZugferdPdf,
    _ => InvoiceFormat.Auto,
};
if (target == InvoiceFormat.Auto)
{
    Console.Error.WriteLine($"Unknown target format '{args[1]}': use ubl, cii or pdf.");
    return 1;
}

var options = new ConversionOptions();
if (args.Length > 3)
{
    options.Theme = InvoiceTheme.Load(args[3]);
}

PdfInvoiceConverter.ConvertFile(args[0], args[2], target, options: options);
Console.WriteLine($"Wrote {target} to {Path.GetFullPath(args[2])} ({new FileInfo(args[2]).Length} bytes).");
return 0;

/*
 * Backs the archive screen. The filter fields build an InvoiceQuery, and Reload replaces Invoices
 * with the search result, then restores the previous selection by Id. Command handlers first
 * re-read the selected invoice through Current, so one deleted meanwhile is reported instead of
 * used. Open and delete are enabled only for drafts, show and save XML only for final invoices.
 * The Selected setter re-raises their CanExecuteChanged. All user interaction goes through
 * delegate properties the view sets; an unset one makes its step do nothing.
 */
using System.Collections.ObjectModel;
using System.IO;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Data;

namespace ZugferdApp.App.ViewModels;

/// <summary>The drafts and issued invoices: filter them, reopen a draft, show or copy an issued one.</summary>
public sealed class ArchiveViewModel : ObservableObject
{
    private readonly AppServices _services;
    private string? _searchText;
    private DateTime? _from;
    private DateTime? _to;
    private decimal? _minAmount;
    private decimal? _maxAmount;
    private int _statusIndex;
    private Invoice? _selected;
    private string? _status;

    public ArchiveViewModel(AppServices services)
    {
        _services = services;
        SearchCommand = new RelayCommand(Reload);
        // Open and Delete need a draft, ShowDocument and SaveXml a final invoice, and Copy just
        // any selection.
        OpenCommand = new RelayCommand(Open, () => Selected?.Status == InvoiceStatus.Draft);
        ShowDocumentCommand = new RelayCommand(ShowDocument, () => Selected?.Status == InvoiceStatus.Final);
        CopyCommand = new RelayCommand(Copy, () => Selected is not null);
        SaveXmlCommand = new RelayCommand(SaveXml, () => Selected?.Status == InvoiceStatus.Final);
        DeleteCommand = new RelayCommand(Delete, () => Selected?.Status == InvoiceStatus.Draft);
        // Fills the list as soon as the view model exists.
        Reload();
    }

    public ObservableCollection<Invoice> Invoices { get; } = new();

    /// <summary>All, Finalised only, Drafts only.</summary>
    public IReadOnlyList<string> StatusChoices => [Text("All"), Text("Finalised only"), Text("Drafts only")];

    public RelayCommand SearchCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand ShowDocumentCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand SaveXmlCommand { get; }
    public RelayCommand DeleteCommand { get; }

    /// <summary>
    /// Set by the view; while null the matching step is skipped, and an unset Confirm cancels a
    /// delete.
    /// </summary>
    public Action<Invoice>? OpenDraft { get; set; }
    public Action<Invoice>? CopyInvoice { get; set; }
    public Func<string, bool>? Confirm { get; set; }
    public Action<string>? ReportError { get; set; }
    public Func<string, string?>? AskWhereToSave { get; set; }
    public Action<byte[], string, string>? ShowPreview { get; set; }

    /// <summary>
    /// Setting a filter does not search; only SearchCommand or a status change runs Reload.
    /// </summary>
    public string? SearchText { get => _searchText; set => Set(ref _searchText, value); }
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }
    public decimal? MinAmount { get => _minAmount; set => Set(ref _minAmount, value); }
    public decimal? MaxAmount { get => _maxAmount; set => Set(ref _maxAmount, value); }

    public int SelectedStatusIndex
    {
        get => _statusIndex;
        set
        {
            // Reloads only when the index really changed, since Set returns false otherwise.
            if (Set(ref _statusIndex, value)) Reload();
        }
    }

    public Invoice? Selected
    {
        get => _selected;
        set
        {
            // An unchanged selection skips re-raising the command states.
            if (!Set(ref _selected, value)) return;
            foreach (var command in new[] { OpenCommand, ShowDocumentCommand, CopyCommand, SaveXmlCommand, DeleteCommand })
            {
                command.RaiseCanExecuteChanged();
            }
        }
    }

    public string? Status { get => _status; private set => Set(ref _status, value); }

    public void Reload()
    {
        // Index 1 filters to final and 2 to drafts; 0 or any other value means no status filter,
        // matching the StatusChoices order.
        var status = SelectedStatusIndex switch { 1 => InvoiceStatus.Final, 2 => InvoiceStatus.Draft, _ => (InvoiceStatus?)null };
        // Dates are cut to DateOnly, so a time part in From or To is ignored.
        var query = new InvoiceQuery(
            SearchText,
            From is { } from ? DateOnly.FromDateTime(from) : null,
            To is { } to ? DateOnly.FromDateTime(to) : null,
            MinAmount,
            MaxAmount,
            status);
        // The Id is taken before Clear so the same invoice can be selected again among the freshly
        // loaded objects.
        var selectedId = Selected?.Id;
        Invoices.Clear();
        foreach (var invoice in _services.Invoices.Search(query))
        {
            Invoices.Add(invoice);
        }
        // Matches by Id because Search returns new objects; when the invoice is no longer in the
        // result, Selected becomes null, which also disables the commands.
        Selected = Invoices.FirstOrDefault(invoice => invoice.Id == selectedId);
    }

    /// <summary>The selected invoice as stored now, or null (and a message) when it has gone.</summary>
    private Invoice? Current()
    {
        // Re-reads by Id. When the record is gone, it reports this and reloads the list, and the
        // null return stops the calling handler.
        if (Selected is null) return null;
        var invoice = _services.Invoices.Find(Selected.Id);
        if (invoice is null)
        {
            ReportError?.Invoke(Text("That invoice is no longer there."));
            Reload();
        }
        return invoice;
    }

    private void Open()
    {
        if (Current() is { } invoice) OpenDraft?.Invoke(invoice);
    }

    private void ShowDocument()
    {
        if (Current() is not { } invoice) return;
        // A final invoice without stored documents gets a message instead of a preview.
        if (_services.Invoices.Documents(invoice.Id) is not { } documents)
        {
            ReportError?.Invoke(Text("That invoice has no stored document."));
            return;
        }
        // A missing invoice number is passed as an empty name.
        ShowPreview?.Invoke(documents.Pdf, invoice.InvoiceNumber ?? string.Empty, Text("The invoice as it was issued."));
    }

    private void Copy()
    {
        if (Current() is not { } invoice) return;
        CopyInvoice?.Invoke(invoice);
        Status = Text("A copy is ready on the invoice screen.");
    }

    private void SaveXml()
    {
        if (Current() is not { } invoice) return;
        if (_services.Invoices.XmlDocument(invoice.Id) is not { } xml)
        {
            ReportError?.Invoke(Text("This invoice has no stored XML document. XML is stored for customers marked as Electronic invoice (ZUGFeRD) and for invoices finalised with XRechnung."));
            return;
        }
        // The suggested name is the invoice number plus ".xml"; a cancelled dialog returns null
        // and nothing is written.
        if (AskWhereToSave?.Invoke(invoice.InvoiceNumber + ".xml") is not { } path) return;
        try
        {
            File.WriteAllBytes(path, xml);
            Status = Text("Saved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportError?.Invoke(Text("Something went wrong.") + "\n\n" + _services.Localization.ErrorDetails(ex));
        }
    }

    private void Delete()
    {
        if (Current() is not { } invoice) return;
        // Anything but an explicit true (Cancel, or no Confirm set) leaves the draft in place.
        if (Confirm?.Invoke(Text("Are you sure you want to permanently delete invoice " + Text("this draft") + "? This action cannot be undone.")) != true) return;
        _services.Invoices.DeleteDraft(invoice.Id);
        Status = Text("Deleted.");
        // Reloads so the deleted draft leaves the list and the selection clears.
        Reload();
    }

    private string Text(string english) => _services.Localization.Text(english);
}

namespace ZugferdApp.Core.Domain;

/// <summary>
/// Draft = editable, no number assigned. Final = numbered, locked, frozen snapshot persisted.
/// </summary>
public enum InvoiceStatus
{
    /// <summary>
    /// Draft is zero, so default(InvoiceStatus) is an editable, unnumbered draft.
    /// </summary>
    Draft = 0,
    Final = 1,
}

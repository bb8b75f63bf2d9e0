/*
 * Groups optional invoice search criteria (text, date range, amount range, status), each
 * defaulting to null.
 */
using ZugferdApp.Core.Domain;

namespace ZugferdApp.Data;

public sealed record InvoiceQuery(
    string? Text = null,
    DateOnly? From = null,
    DateOnly? To = null,
    decimal? MinAmount = null,
    decimal? MaxAmount = null,
    InvoiceStatus? Status = null);

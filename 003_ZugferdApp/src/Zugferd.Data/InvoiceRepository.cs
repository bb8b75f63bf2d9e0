using Microsoft.Data.Sqlite;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Ports;

namespace ZugferdApp.Data;

public sealed record InvoiceQuery(
    string? Text = null,
    DateOnly? From = null,
    DateOnly? To = null,
    decimal? MinAmount = null,
    decimal? MaxAmount = null,
    InvoiceStatus? Status = null);

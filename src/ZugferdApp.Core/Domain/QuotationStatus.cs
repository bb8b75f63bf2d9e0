/*
 * Quotation lifecycle states, each pinned to an explicit integer value.
 */
namespace ZugferdApp.Core.Domain;

public enum QuotationStatus
{
    Draft = 0,
    Final = 1,
    Converted = 2,
}

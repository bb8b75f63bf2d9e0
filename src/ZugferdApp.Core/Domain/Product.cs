/*
 * Holds a catalogue item with its code, unit, default price and stock data. ProductValidator
 * requires a code, name and unit, a non-negative price and stock, and a lead time of at least one
 * day.
 */
namespace ZugferdApp.Core.Domain;

/// <summary>An article or service kept in the Products table.</summary>
public sealed class Product
{
    public long Id { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string UnitCode { get; set; } = "C62";
    public string? CustomUnitName { get; set; }
    public string ProductType { get; set; } = "Item";
    public decimal DefaultUnitPrice { get; set; }
    public bool TrackInventory { get; set; }
    public decimal OnHand { get; set; }
    public int LeadTimeDays { get; set; } = 1;
}

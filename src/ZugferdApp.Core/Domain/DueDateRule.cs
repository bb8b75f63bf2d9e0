namespace ZugferdApp.Core.Domain;

/// <summary>
/// How the invoice&apos;s due date (BT-9) is computed when finalized.
/// </summary>
public enum DueDateRule
{
    /// <summary>
    /// Values are explicit, so reordering members keeps each rule's integer unchanged.
    /// </summary>
    Immediate = 0,   // due immediately
    Days7 = 1,
    Days10 = 2,
    Days14 = 3,
    Days30 = 4,
    Days45 = 5,
    Custom = 6,
}

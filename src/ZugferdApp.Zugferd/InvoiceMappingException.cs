namespace ZugferdApp.Zugferd;

/// <summary>
/// The invoice cannot be represented as a valid e-invoicing document.
/// </summary>
/// <remarks>
/// Thrown by validation and mapping so the user is told <i>before</i> a PDF is written, rather
/// than being handed an output file that no authority will accept.
/// </remarks>
public sealed class InvoiceMappingException : Exception
{
    /// <summary>Creates the exception.</summary>
    public InvoiceMappingException(string message)
        : base(message)
    {
    }
}

namespace WelveLio.Pdf;

/// <summary>Signing could not go on with this PDF. The message is shown through HumanError.</summary>
public sealed class PdfSignException : Exception
{
    public PdfSignException(string message) : base(message) { }

    /// <summary>The text holds "encrypted", which HumanError matches.</summary>
    public static PdfSignException Encrypted() =>
        new("The PDF is encrypted; encrypted PDFs cannot be signed.");

    /// <summary>The signature container is larger than the room reserved for /Contents.</summary>
    public static PdfSignException ContentsTooSmall(int needed, int reserved) =>
        new($"The signature needs {needed} bytes, but only {reserved} bytes were reserved in the PDF.");
}

/*
 * Defines two exceptions: one with a fixed password-needed message, one carrying the caller's
 * message.
 */
namespace ZalleTor.Pdfium;

public class PdfPasswordException : Exception
{
    public PdfPasswordException() : base("This PDF needs a password.")
    {
    }
}

public class PdfOpenException : Exception
{
    public PdfOpenException(string m) : base(m)
    {
    }
}

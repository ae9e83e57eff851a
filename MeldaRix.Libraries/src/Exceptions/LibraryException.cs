namespace MeldaRix.Libraries.Exceptions;

/// <summary>
/// Base of the errors the libraries raise.
/// </summary>
public class LibraryException : Exception
{
    public LibraryException(string message) : base(message)
    {
    }

    public LibraryException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

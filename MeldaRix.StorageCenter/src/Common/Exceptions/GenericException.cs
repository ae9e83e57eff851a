/*
 * An exception type carrying a message and, optionally, the exception that caused it.
 */
namespace MeldaRix.StorageCenter.Common.Exceptions;

public class GenericException : Exception
{
    public GenericException(string message) : base(message)
    {
    }

    public GenericException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

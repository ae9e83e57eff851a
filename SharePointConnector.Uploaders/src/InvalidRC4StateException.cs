/*
 * An exception type that carries only a message and adds nothing of its own.
 */
using System;

namespace SharePointConnector.Uploaders
{
    public class InvalidRC4StateException : Exception
    {
        public InvalidRC4StateException(string message)
            : base(message)
        {
        }
    }
}

/*
 * An exception for absent credentials, offering the usual constructors: none, a message, or a
 * message with an inner exception.
 */
namespace KSeFLibrary.Core.Exceptions
{
    public class MissingCredentialsException : Exception
    {
        public MissingCredentialsException() { }
        public MissingCredentialsException(string message) : base(message) { }
        public MissingCredentialsException(string message, Exception innerException) : base(message, innerException) { }
    }
}

/*
 * An exception for failed authentication that can carry an optional numeric status code.
 */
namespace KSeFLibrary.Core.Exceptions
{
    public class KSeFAuthenticationException : Exception
    {
        public int? StatusCode { get; }

        public KSeFAuthenticationException(string message, int? statusCode = null)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}

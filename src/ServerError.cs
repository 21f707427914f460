/*
 * Server errors pass a message and null to the Error base. A null or whitespace message falls back
 * to a fixed default, which ServerAuthError always uses.
 */
namespace PrintFaxProcessor
{
    public class InternalServerError : Error
    {
        public InternalServerError(string msg = null)
            : base(string.IsNullOrWhiteSpace(msg) ? "Internal Server Error" : msg, null)
        {
        }
    }

    public class ServerApiError : Error
    {
        public ServerApiError(string msg = null)
            : base(string.IsNullOrWhiteSpace(msg) ? "Server Api Error" : msg, null)
        {
        }
    }

    public class ServerAuthError : ServerApiError
    {
        public ServerAuthError()
            : base(null)
        {
        }
    }
}

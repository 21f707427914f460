using System;

namespace PrintFaxProcessor
{
    /// <summary>
    /// Base of the application's own errors, so callers can tell them from other exceptions.
    /// </summary>
    public class Error : Exception
    {
        public Error(string msg, Exception ex)
            : base(msg, ex)
        {
        }
    }
}

using System;

namespace PrintFaxProcessor
{
    /// <summary>
    /// A failure inside the application, made from a message or from the exception behind it.
    /// </summary>
    public class InternalApplicationError : Error
    {
        public InternalApplicationError(string msg)
            : base(msg, null)
        {
        }

        public InternalApplicationError(Exception ex)
            : base(ex.Message, ex)
        {
        }
    }
}

/*
 * Network failure errors pass "Network Error" and an optional inner exception to the Error base;
 * the timeout variant adds nothing more.
 */
using System;

namespace PrintFaxProcessor
{
    public class NetworkingError : Error
    {
        public NetworkingError(Exception ex = null)
            : base("Network Error", ex)
        {
        }
    }

    public class NetworkingTimeoutError : NetworkingError
    {
        public NetworkingTimeoutError(Exception ex = null)
            : base(ex)
        {
        }
    }
}

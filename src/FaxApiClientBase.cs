/*
 * Base class for the fax API clients. Subclasses pass each server call as a delegate to
 * wrapApiMethod, which retries network failures, maps exceptions to the program's networking
 * errors, and stops once Cancel has set the shared flag. During an upload, subclasses call
 * reportProgress, which turns byte counts into a percentage for whatever UI provider is attached.
 * DetachProgressUI and SetProgressUIProvider swap that provider, possibly from another thread.
 * getResponse lets callers read the body of an HTTP error response instead of catching it.
 */
using System;
using System.Net;
using Microsoft.CSharp;
using Newtonsoft.Json;
using log4net;
using System.Threading;

namespace PrintFaxProcessor
{
    public class FaxApiClientBase
    {
        /// <summary>
        /// A parameterless call whose result or exception wrapApiMethod handles; callers build it
        /// as a lambda around their request logic.
        /// </summary>
        protected delegate T ApiMethod<T>();

        protected FaxApiClientBase(AppContext context)
        {
            m_Context = context;
        }

        /// <summary>
        /// Only sets the flag. A running call notices it at the wrapApiMethod loop check or at a
        /// subclass's own check, and subclasses clear it when they start an operation.
        /// </summary>
        public void Cancel()
        {
            m_Cancelled = true;
        }

        public void DetachProgressUI()
        {
            lock (this)
            {
                m_OperationProgressUIProvider = null;
            }
        }

        public void SetProgressUIProvider(IOperationProgressUIProvider opUI)
        {
            m_OperationProgressUIProvider = opUI;
        }

        /// <summary>
        /// Retries only on WebException, up to 50 extra attempts 500 ms apart (about 25 s), unless
        /// its status marks a timeout, which is rethrown at once. Returns default(T) when
        /// cancelled before a call completes.
        /// </summary>
        protected T wrapApiMethod<T>(ApiMethod<T> apiMethod)
        {
            int iFailCounter = 50;
            while (!m_Cancelled)
            {
                try
                {
                    return apiMethod();
                }
                catch (WebException x)
                {
                    m_Logger.Warn("wrapApiMethod network failed", x);
                    if (x.Status == WebExceptionStatus.Timeout)
                    {
                        throw new NetworkingTimeoutError(x);
                    }
                    if (iFailCounter > 0)
                    {
                        iFailCounter--;
                        Thread.Sleep(500);
                        continue;
                    }
                    else
                    {
                        throw new NetworkingError(x);
                    }
                }
                catch (Error x)
                {
                    m_Logger.Error(x);
                    throw;
                }
                catch (Exception x)
                {
                    m_Logger.Error(x);
                    throw new NetworkingError(x);
                }
            }
            // Reached only when the loop finds the flag set, so callers get default(T): null for a
            // reference type, false for bool.
            return default(T);
        }

        protected void reportProgress(long done, long total)
        {
            // Read once, so a detach on another thread cannot land between this check and the
            // OnProgress call.
            IOperationProgressUIProvider operationProgressUIProvider = m_OperationProgressUIProvider;
            if (operationProgressUIProvider != null)
            {
                int percentage = 0;
                // Example: done 2 and total 3 give 66.67 + 0.5, truncated to 67. A zero total or
                // zero done reports 0.
                if (total > 0 && done > 0)
                {
                    if (done >= total)
                    {
                        percentage = 100;
                    }
                    else
                    {
                        percentage = (int)((100.0 * done) / total + 0.5);
                        if (percentage > 100)
                        {
                            percentage = 100;
                        }
                    }
                }
                operationProgressUIProvider.OnProgress(percentage);
            }
        }

        protected HttpWebResponse getResponse(HttpWebRequest request)
        {
            // An HTTP error status raises WebException but still carries the server's response.
            // Returning it lets callers read the JSON error body, so only failures with no
            // response at all rethrow and reach wrapApiMethod's retry.
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException x)
            {
                if (x.Response != null)
                {
                    return (HttpWebResponse)x.Response;
                }
                else
                {
                    throw;
                }
            }
        }

        private IOperationProgressUIProvider m_OperationProgressUIProvider = null;


        /// <summary>
        /// Protected so subclasses can reset it before an operation and poll it inside long loops.
        /// </summary>
        protected bool m_Cancelled = false;

        protected log4net.ILog m_Logger;

        protected readonly AppContext m_Context;
    }
}

/*
 * Calls the fax web API over HTTP with JSON bodies. GetProfile fetches the account's e-mail and
 * caller number, and SendFax streams a prepared data file inside a JSON request. Each public
 * method clears the cancel flag, then runs its request logic inside wrapApiMethod, so network
 * failures are retried and cancellation returns a default. Requests come from createRequest, which
 * sets Basic authentication and JSON headers. Responses are read through getResponse and
 * readJsonResult, so server error bodies become ServerAuthError or ServerApiError.
 */
using System;
using Microsoft.CSharp;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading;
using log4net;

namespace PrintFaxProcessor
{
    public class FaxApiRestClient : FaxApiClientBase, IFaxApiClient
    {
        /// <summary>
        /// These private classes mirror the server's JSON. Json.NET matches property names
        /// case-insensitively, so a key must match a property name apart from case, underscores
        /// included.
        /// </summary>
        private class Fault
        {
            public int Code { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Envelope for every reply; callers check Error before touching Result.
        /// </summary>
        private class CallResult<T>
        {
            public Fault Error { get; set; }
            public T Result { get; set; }
        }

        private class FaxLine
        {
            public string Name { get; set; }
            public bool Owned { get; set; }
        }

        private class PbxCustomer
        {
            public string CallerId { get; set; }
        }

        private class MyProfileResult
        {
            public string EMail { get; set; }
            public PbxCustomer Pbx_Customer { get; set; }
            public List<FaxLine> Fax_Lines { get; set; }
        }

        private class SendFaxResult
        {
            public string Status { get; set; }
            public string Result { get; set; }
        }

        public FaxApiRestClient(AppContext context)
            : base(context)
        {
            m_Logger = LogManager.GetLogger(typeof(FaxApiRestClient));
        }

        /// <summary>
        /// Deserializes the whole body, for success and error statuses alike, since getResponse
        /// hands back error responses too. An empty body yields null, which is why GetProfile uses
        /// result?.Error.
        /// </summary>
        private CallResult<T> readJsonResult<T>(HttpWebResponse response)
        {
            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                using (var jtr = new JsonTextReader(sr))
                {
                    var js = new JsonSerializer();
                    return js.Deserialize<CallResult<T>>(jtr);
                }
            }
        }

        public Profile GetProfile(string userName, string password)
        {
            m_Cancelled = false;
            return wrapApiMethod(() =>
            {
                string eMail = null;
                string sNumber = null;
                var request = createRequest("GET", "myProfile?fax=1", userName, password);
                using (var response = getResponse(request))
                {
                    // An error status comes with the JSON error body, which is read first.
                    var result = readJsonResult<MyProfileResult>(response);
                    // Server error code 433 means the credentials were rejected; any other code
                    // carries the server's message into ServerApiError.
                    if (result?.Error != null)
                    {
                        if (result.Error.Code == 433)
                        {
                            throw new ServerAuthError();
                        }
                        else
                        {
                            throw new ServerApiError(result.Error.Message);
                        }
                    }
                    // A non-OK status whose body had no error field still fails, with no message.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new ServerApiError(null);
                    }

                    eMail = result.Result.EMail;
                    // The customer object may be absent; the ?. leaves SNumber null instead of
                    // throwing.
                    sNumber = result.Result.Pbx_Customer?.CallerId;
                    m_Logger.Info($"profileEMail={eMail} snumber={sNumber}");
                }
                return new Profile()
                {
                    EMail = eMail,
                    SNumber = sNumber
                };
            });
        }

        public bool SendFax(string faxNumber, string faxDataFileName)
        {
            m_Cancelled = false;
            return wrapApiMethod(() =>
            {
                // The JSON body is built by hand in three parts: a preamble ending with the
                // opening quote of data, the raw file bytes, then the closing quote and brace.
                var request = createRequest("POST", "send/fax");

                m_Logger.Info("URL: " + request.RequestUri.AbsoluteUri);

                var eMail = m_Context.GetEMail()?.Trim();
                if (string.IsNullOrEmpty(eMail))
                {
                    eMail = m_Context.GetEMail()?.Trim();
                }
                // Doubled braces are literal braces in string.Format. Values go in without JSON
                // escaping and the file bytes follow unescaped, so the data file must already be
                // text that is valid inside a JSON string, such as base64 output.
                var preAmble = string.Format("{{\"snumber\":\"{0}\",\"cnumber\":\"{1}\",\"email\":\"{2}\",\"data\":\"",
                    NormalizeNumber(m_Context.GetSNumber()), NormalizeNumber(faxNumber), eMail ?? "");
                var preAmbleBytes = Encoding.UTF8.GetBytes(preAmble);

                using (var inputDataFile = new System.IO.FileStream(faxDataFileName,
                        System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    long inputDataFileLength = inputDataFile.Length;
                    long bytesSent = 0;
                    // ContentLength must equal the bytes actually written: preamble plus file
                    // length plus the two suffix bytes. Example: a 60-byte preamble and a
                    // 1000-byte file give 1062.
                    var requestContentLength = preAmbleBytes.Length + inputDataFileLength +
                        Encoding.UTF8.GetBytes("\"}").Length;
                    m_Logger.Info($"Send {requestContentLength} bytes ({preAmbleBytes.Length} + {inputDataFileLength} + {Encoding.UTF8.GetBytes("\"}").Length})");

                    request.ContentLength = requestContentLength;

                    using (var outputStream = request.GetRequestStream())
                    {
                        outputStream.Write(preAmbleBytes, 0, preAmbleBytes.Length);
                        bytesSent += preAmbleBytes.Length;

                        long fileBytesSent = 0;
                        // Reports 0% before the first chunk; progress counts only file bytes,
                        // never the preamble.
                        reportProgress(fileBytesSent, inputDataFileLength);
                        byte[] buffer = new byte[4096];
                        // Cancellation is checked between 4096-byte chunks. Once it is set, the
                        // suffix below is skipped.
                        while (!m_Cancelled)
                        {
                            int readBytes = inputDataFile.Read(buffer, 0, buffer.Length);
                            if (readBytes <= 0)
                            {
                                break;
                            }
                            outputStream.Write(buffer, 0, readBytes);

                            bytesSent += readBytes;
                            fileBytesSent += readBytes;
                            reportProgress(fileBytesSent, inputDataFileLength);
                        }
                        m_Logger.Info($"{bytesSent} sent");
                        if (!m_Cancelled)
                        {
                            preAmbleBytes = Encoding.UTF8.GetBytes("\"}");
                            outputStream.Write(preAmbleBytes, 0, preAmbleBytes.Length);
                            bytesSent += preAmbleBytes.Length;
                            m_Logger.Info($"{bytesSent} sent");
                        }
                        outputStream.Flush();
                        m_Logger.Info("Done");
                    }
                }

                // The reply is read only after the request stream is closed. A reply without an
                // error field counts as success, and its Status and Result are not inspected.
                using (var response = getResponse(request))
                {
                    var result = readJsonResult<SendFaxResult>(response);
                    if (result.Error != null)
                    {
                        throw new ServerApiError(result.Error.Message);
                    }
                }
                return true;
            });
        }


        private HttpWebRequest createRequest(string method, string action, string userName, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(m_Context.GetApiUrl() + action);
            // Basic auth is the base64 of "user:pass" encoded as ASCII, so any non-ASCII character
            // becomes '?'.
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(
                $"{userName}:{password}")));
            request.Method = method;
            request.ContentType = "application/json; charset=\"utf-8\"";
            // A Timeout of -1 means the request waits without limit, and with KeepAlive off each
            // call uses its own connection.
            request.Timeout = -1;
            request.KeepAlive = false;
            return request;
        }

        private HttpWebRequest createRequest(string method, string action)
        {
            return createRequest(method, action, m_Context.GetUserName(), m_Context.GetPassword());
        }

        /// <summary>
        /// Example: " 0123456789 " trims to ten characters and becomes "10123456789". Any other
        /// length stays as trimmed, and null returns an empty string. The check counts characters,
        /// not digits.
        /// </summary>
        internal static string NormalizeNumber(string number)
        {
            number = number?.Trim();
            if ( !string.IsNullOrEmpty(number) && number.Length == 10)
            {
                number = "1" + number;
            }
            return number ?? "";
        }
    }
}

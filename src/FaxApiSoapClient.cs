/*
 * Sends a fax file to the service as one SOAP do_send_fax request and turns the reply into a
 * result or a typed exception. SendFax builds the opening of the envelope from the stored account
 * settings. It then streams that opening, the raw file bytes and a closing suffix into a single
 * POST whose length is set up front. createRequest prepares the POST, getResponseXml reads and
 * parses the reply, and checkSoapResponse maps a SOAP fault to an exception. The cancel flag
 * inherited from the base class is checked between stages and during the copy, and profile lookup
 * always throws.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using log4net;

namespace PrintFaxProcessor
{
    public class FaxApiSoapClient : FaxApiClientBase, IFaxApiClient
    {
        public FaxApiSoapClient(AppContext context) : base(context)
        {
            // Replaces the logger so entries from this client are logged under its own type.
            m_Logger = LogManager.GetLogger(typeof(FaxApiSoapClient));
        }

        public Profile GetProfile(String userName, String password)
        {
            throw new NotSupportedException("GetProfile");
        }

        public bool SendFax(String faxNumber, String faxDataFileName)
        {
            // Cleared at the start so a cancel from an earlier send does not stop this one.
            m_Cancelled = false;
            return wrapApiMethod(() =>
            {
                try
                {
                    faxNumber = StringUtils.TrimPhone(faxNumber);
                    // A ten-character number gets a leading 1, giving eleven characters; any other
                    // length is sent as trimmed.
                    if (faxNumber.Length == 10)
                    {
                        faxNumber = "1" + faxNumber;
                    }

                    string sNumber = m_Context.GetSNumber();
                    // The sender number is not trimmed. A null one stays null through
                    // SecurityElement.Escape and becomes an empty element.
                    if (sNumber != null && sNumber.Length == 10)
                    {
                        sNumber = "1" + sNumber;
                    }

                    // This is only the opening of the envelope, up to the open data tag. The file
                    // bytes and the closing suffix are written after it. The values are escaped as
                    // XML text; the file is copied in unchanged, so it must already be text that is
                    // valid inside an xsd:string element.
                    String containerDataFormat = String.Format(
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soapenv:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:api=""http://127.0.0.1/xxxxxx/xxxxx/API""><soapenv:Header/><soapenv:Body><api:do_send_fax soapenv:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><username xsi:type=""xsd:string"">{0}</username><password xsi:type=""xsd:string"">{1}</password><snumber xsi:type=""xsd:string"">{2}</snumber><cnumber xsi:type=""xsd:string"">{3}</cnumber><email xsi:type=""xsd:string"">{4}</email><mailbox xsi:type=""xsd:string""></mailbox><data xsi:type=""xsd:string"">",
                        SecurityElement.Escape(m_Context.GetUserName()),
                        SecurityElement.Escape(m_Context.GetPassword()),
                        SecurityElement.Escape(sNumber),
                        SecurityElement.Escape(faxNumber),
                        SecurityElement.Escape(m_Context.GetEMail()));
                    // Masks the password before logging. The lazy match stops at the first closing
                    // tag, and Singleline lets it span line breaks.
                    m_Logger.Info("Data to send: " + Regex.Replace(containerDataFormat,
                        @"<password xsi:type=""xsd:string"">.*?</password>",
                        @"<password xsi:type=""xsd:string"">***</password>",
                        RegexOptions.Singleline));
                    // Lengths below are counted in encoded bytes, not characters, because
                    // non-ASCII values take more than one byte in UTF-8.
                    byte[] containerDataBytes = Encoding.UTF8.GetBytes(containerDataFormat);

                    // The request is only configured here; nothing is sent until the request
                    // stream is opened.
                    HttpWebRequest request = createRequest("#do_send_fax");

                    if (m_Cancelled)
                    {
                        m_Logger.Info("Cancelled 1");
                        return false;
                    }

                    using (FileStream stream = new FileStream(faxDataFileName, FileMode.Open, FileAccess.Read))
                    {
                        long streamLength = stream.Length;
                        long sentLength = 0;
                        String suffix = @"</data></api:do_send_fax></soapenv:Body></soapenv:Envelope>";
                        // ContentLength must equal the bytes written, so it is prefix bytes plus
                        // file length plus suffix bytes. For example, a 900-byte prefix, a
                        // 50000-byte file and a 60-byte suffix give 50960.
                        long totalLength = containerDataBytes.Length + streamLength + Encoding.UTF8.GetBytes(suffix).Length;
                        m_Logger.Info("Send " + totalLength + " bytes (" + containerDataBytes.Length + " + " + streamLength + " + " + Encoding.UTF8.GetBytes(suffix).Length + ")");

                        request.ContentLength = totalLength;
                        using (Stream requestStream = request.GetRequestStream())
                        {
                            if (m_Cancelled)
                            {
                                m_Logger.Info("Cancelled 2");
                                return false;
                            }

                            requestStream.Write(containerDataBytes, 0, containerDataBytes.Length);
                            sentLength += containerDataBytes.Length;
                            m_Logger.Info(sentLength + " sent");

                            if (m_Cancelled)
                            {
                                m_Logger.Info("Cancelled 3");
                                return false;
                            }

                            long current = 0;
                            // Progress covers only the file bytes, starting at 0 of the file
                            // length.
                            reportProgress(current, streamLength);

                            byte[] buffer = new byte[4096];
                            // Copies the file in 4 KB chunks and reports progress after each one.
                            // A zero read ends the copy, and a cancel stops it between chunks.
                            while (!m_Cancelled)
                            {
                                int read = stream.Read(buffer, 0, buffer.Length);
                                if (read <= 0)
                                {
                                    break; // done
                                }

                                requestStream.Write(buffer, 0, read);
                                sentLength += read;

                                current += read;
                                reportProgress(current, streamLength);
                            }
                            m_Logger.Info(sentLength + " sent");

                            // The suffix is written only when the copy finished without a cancel.
                            if (!m_Cancelled)
                            {
                                containerDataBytes = System.Text.Encoding.UTF8.GetBytes(suffix);
                                requestStream.Write(containerDataBytes, 0, containerDataBytes.Length);
                                sentLength += containerDataBytes.Length;
                                m_Logger.Info(sentLength + " sent");
                            }

                            requestStream.Flush();
                            m_Logger.Info("Done");
                        }
                    }

                    // A cancel seen at any earlier point returns false without reading a response.
                    if (m_Cancelled)
                    {
                        m_Logger.Info("Cancelled 4");
                        return false;
                    }

                    // The returned body element is not used; the call is made for the exceptions
                    // it throws on a fault.
                    checkSoapResponse(getResponseXml(request));
                    return true;
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Send fax failed", ex);
                    throw;
                }
            });
        }

        private HttpWebRequest createRequest(String action)
        {
            // The endpoint is read from the ApiUrl setting on each call.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_Context.GetApiUrl());
            request.Headers.Add("SOAPAction: " + action);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Timeout = -1; // infinite
            // The connection is closed after the response instead of being kept for reuse.
            request.KeepAlive = false;
            return request;
        }

        /// <summary>
        /// Reads the whole reply into a string before parsing, so unparsable text can still be
        /// logged. A WebException is rethrown unchanged, invalid XML becomes InternalServerError,
        /// and any other failure is wrapped in InternalApplicationError. An exception thrown from
        /// one catch is not caught by the catches after it.
        /// </summary>
        private XmlDocument getResponseXml(HttpWebRequest request)
        {
            String responseText = null;
            try
            {
                using (HttpWebResponse response = getResponse(request))
                {
                    XmlDocument responseXml = new XmlDocument();
                    using (StreamReader receiveStream = new StreamReader(response.GetResponseStream()))
                    {
                        responseText = receiveStream.ReadToEnd();
                        responseXml.Load(new StringReader(responseText));
                    }

                    m_Logger.Info("Server answer [" + responseText + "]");
                    return responseXml;
                }
            }
            catch (WebException ex)
            {
                m_Logger.Error("Web error", ex);
                throw;
            }
            catch (XmlException ex)
            {
                m_Logger.Error("Xml error: [" + responseText + "]", ex);
                throw new InternalServerError("Invalid Server XML answer");
            }
            catch (Exception ex)
            {
                m_Logger.Error("Error", ex);
                throw new InternalApplicationError(ex);
            }
        }

        /// <summary>
        /// Returns the firstChild of Soap:Body node 
        /// </summary>
        private XmlElement checkSoapResponse(XmlDocument response)
        {
            // Both elements are looked up with the SOAP-ENV prefix as written.
            XmlElement soapBodyNode = XmlUtils.GetFirstElement(response.DocumentElement, "SOAP-ENV:Body");
            if (soapBodyNode == null)
            {
                throw new InternalServerError(
                    "checkSoapResponse() failed. Invalid response xml. Can't find SOAP-ENV:Body.");
            }

            XmlElement faultNode = XmlUtils.GetFirstElement(soapBodyNode, "SOAP-ENV:Fault");
            if (faultNode != null)
            {
                // The fault text is lowercased before matching, so the checks are case-insensitive
                // and the ServerApiError message is lowercase too. A missing faultstring reads as
                // empty.
                String faultstring = XmlUtils.GetElementValue(faultNode, "faultstring", "").ToLower();
                if (faultstring.IndexOf("_bad_username_or_password_") != -1 ||
                    faultstring.IndexOf("invalid username") != -1)
                {
                    // An auth fault while the stored user name or password is blank is reported as
                    // AccountConfigurationError; with both set it is ServerAuthError.
                    if (String.IsNullOrWhiteSpace(m_Context.GetUserName()) ||
                        String.IsNullOrWhiteSpace(m_Context.GetPassword()))
                    {
                        throw new AccountConfigurationError();
                    }
                    else
                    {
                        throw new ServerAuthError();
                    }
                }

                int pos = faultstring.IndexOf(" at ");
                if (pos != -1)
                {
                    faultstring = faultstring.Substring(0, pos);
                }

                throw new ServerApiError(faultstring);
            }

            // Returns null when the body has no child.
            return (XmlElement)soapBodyNode.FirstChild;
        }
    }
}

/*
 * Tests the send window and the REST and SOAP fax clients against a local fax service process
 * started per test from the stubs folder. The constructor starts the service with the account
 * values and writes its URL and credentials into the registry, and Dispose stops it. Received
 * faxes land in the received folder, which the tests inspect to see what actually arrived.
 * sendFromWindow drives the form as a user would: it types a number, clicks Send, answers the
 * resulting message box, and returns that box's text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// The send window and the fax service clients, against the fax service stand-in.
    /// </summary>
    public class SendWindowTests : IDisposable
    {
        private readonly TestInstall m_Install = new TestInstall();
        /// <summary>
        /// This folder is passed to the service on its command line, and it is where each received
        /// fax is written.
        /// </summary>
        private readonly string m_Received;
        private readonly StandIn m_Service;

        // Markup characters in the password must reach the service as they are, also in SOAP.
        private const string cPassword = "s&cret<1>";

        public SendWindowTests()
        {
            m_Received = m_Install.Folder("received");
            // The port reaches the service as the first argument, followed by the account values
            // it will accept and report back.
            m_Service = new StandIn("faxservice.py", port => port + " demo " + cPassword + " demo@example.com 5551230000 \"" + m_Received + "\"");
            // The null key name writes these values under the main settings key that the clients
            // read.
            m_Install.SetMachineValues(null, "ApiUrl", "http://127.0.0.1:" + m_Service.Port + "/", "User", "demo", "Password", cPassword);
        }

        public void Dispose()
        {
            m_Service.Dispose();
        }

        private string sendFromWindow(string number)
        {
            Assert.True(m_Install.Context.CheckContactsProvider());
            SendFaxExtForm form = new SendFaxExtForm(m_Install.Context, m_Install.WritePostScript("Hello fax"));
            form.Show();
            SendButton send = Ui.Find<SendButton>(form, "m_SendButton");
            PhoneTextBox box = Ui.Find<PhoneTextBox>(form, "m_TextBox");

            // A nine-digit number must leave Send disabled, and a valid one must enable it.
            box.Text = "555123456";
            Assert.False(send.Enabled);
            box.Text = number;
            Assert.True(send.Enabled);

            // The answer is armed before the click because the result box is modal and is answered
            // from inside its own message loop.
            string[] message = Ui.AnswerMessageBox("OK");
            send.PerformClick();
            // The first wait ends when the message text arrives; the second waits until the form
            // closes itself or re-enables Send after a failure.
            Ui.PumpUntil(() => message[0] != null);
            Ui.PumpUntil(() => form.IsDisposed || send.Enabled);
            form.Dispose();
            return message[0];
        }

        private string encodedFile(byte[] data)
        {
            string source = m_Install.Folder("tmp/source.pdf");
            File.WriteAllBytes(source, data);
            // Encodes the source into base64 at source.b64, which is the input format SendFax
            // takes; EncodeDataFile refuses an existing output, and each test uses a fresh tmp
            // folder.
            FaxUtils.EncodeDataFile(source, source + ".b64");
            return source + ".b64";
        }

        [Fact]
        public void SentFaxIsThePrintedPageAndItsNumberBecomesRecent()
        {
            string message = sendFromWindow("(555) 123-4567");

            Assert.Contains("has been sent", message);
            string received = Directory.GetFiles(m_Received).Single();
            // The received name carries the sender's 11-digit form of the number, 15551234567,
            // built from the typed (555) 123-4567.
            Assert.Equal("fax-1-15551234567.pdf", Path.GetFileName(received));
            // The copy kept in the fax folder must be byte-identical to what the service received.
            Assert.Equal(File.ReadAllBytes(Directory.GetFiles(m_Install.Folder("fax")).Single()), File.ReadAllBytes(received));
            Assert.Equal("Hello fax", TestInstall.ReadPdfText(received));
            // The recent-numbers list stores the number trimmed to 10 digits, while the service
            // sees 11.
            Assert.Equal("5551234567", m_Install.Context.GetLastNumbers().First());
            // The fax number and e-mail come from the profile the service returned, which holds
            // the values it was started with.
            Assert.Equal("5551230000", m_Install.Context.GetSNumber());
            Assert.Equal("demo@example.com", m_Install.Context.GetEMail());
            // Sending must leave no temporary files behind.
            Assert.Empty(Directory.GetFiles(m_Install.Folder("tmp")));
        }

        [Fact]
        public void RefusedCredentialsAreToldAndNothingIsSent()
        {
            // The service was started with the real password, so this value is refused.
            m_Install.SetMachineValues(null, "Password", "wrong");

            string message = sendFromWindow("5551234567");

            Assert.Contains("refused the user name or password", message);
            Assert.Empty(Directory.GetFiles(m_Received));
            // A failed send must not add the number to the recent list.
            Assert.Empty(m_Install.Context.GetLastNumbers());
        }

        [Fact]
        public void ProfileErrorsMapToTheirErrors()
        {
            FaxApiRestClient client = new FaxApiRestClient(m_Install.Context);

            Assert.Throws<ServerAuthError>(() => client.GetProfile("demo", "wrong"));

            m_Install.SetMachineValues(null, "ApiUrl", "http://127.0.0.1:" + m_Service.Port + "/v9/");
            ServerApiError error = Assert.Throws<ServerApiError>(() => client.GetProfile("demo", cPassword));
            // The service's own text for an unknown path becomes the exception message, query
            // string included.
            Assert.Equal("unknown action /v9/myProfile?fax=1", error.Message);
        }

        [Fact]
        public void SoapClientSendsAndMapsFaults()
        {
            // At 9000 bytes with values cycling 0 to 255, every byte value occurs, so any damage
            // in the base64 or SOAP path shows up in the compared bytes.
            byte[] data = Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray();
            string dataFile = encodedFile(data);
            m_Install.Context.SetSNumber("5551230000");
            m_Install.Context.SetEMail("demo@example.com");
            FaxApiSoapClient client = new FaxApiSoapClient(m_Install.Context);

            Assert.True(client.SendFax("555-123-4567", dataFile));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_Received, "fax-1-15551234567.pdf")));

            m_Install.Context.SetSNumber("5559999999");
            // The sender number is checked by the service and comes back as a fault, mapped to
            // ServerApiError with the fault text.
            ServerApiError error = Assert.Throws<ServerApiError>(() => client.SendFax("5551234567", dataFile));
            Assert.Equal("sender number '15559999999' is not the account's caller id", error.Message);

            m_Install.SetMachineValues(null, "Password", "wrong");
            Assert.Throws<ServerAuthError>(() => client.SendFax("5551234567", dataFile));

            m_Install.SetMachineValues(null, "User", " ");
            // A blank user is rejected as a configuration error, and since only the first send
            // delivered anything, exactly one file was received.
            Assert.Throws<AccountConfigurationError>(() => client.SendFax("5551234567", dataFile));
            Assert.Single(Directory.GetFiles(m_Received));
        }

        private class CancellingProgress : IOperationProgressUIProvider
        {
            public IFaxApiClient Client;

            public void OnProgress(int percentage)
            {
                // Cancels on the first report above zero, which is mid-upload, so the client stops
                // after it has started sending data.
                if (percentage > 0)
                {
                    Client.Cancel();
                }
            }
        }

        [Fact]
        public void CancelFromTheProgressStopsTheSend()
        {
            string dataFile = encodedFile(new byte[300000]);
            m_Install.Context.SetSNumber("5551230000");
            FaxApiRestClient client = new FaxApiRestClient(m_Install.Context);
            client.SetProgressUIProvider(new CancellingProgress() { Client = client });

            Assert.False(client.SendFax("5551234567", dataFile));
            // Gives the service time to write a file in case the upload had continued despite the
            // cancel.
            Thread.Sleep(500);
            Assert.Empty(Directory.GetFiles(m_Received));
        }
    }
}

/*
 * Tests ReportUtils.SendErrorReport against a local SMTP server run by StandIn, which stores each
 * mail it receives as a file in the install's mails folder. The constructor creates a certificate
 * with a script, starts the server with a user, a password, the mail folder and the certificate
 * folder, stores the report settings as machine values and writes one line to the program log.
 * Dispose stops the server after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// The error report mailed to the SMTP stand-in, whose certificate the test run's own Mono
    /// store trusts (stubs/smtp-cert.sh).
    /// </summary>
    public class ErrorReportTests : IDisposable
    {
        private readonly TestInstall m_Install = new TestInstall(false);
        private readonly string m_Mails;
        private readonly StandIn m_Server;

        public ErrorReportTests()
        {
            string certs = Path.Combine(Path.GetTempPath(), "print2fax-tests", "smtp-cert");
            // The certificate folder lives under the temp path, and the script gets it as its
            // argument.
            TestInstall.Run("bash", "\"" + Path.Combine(TestInstall.Stubs, "smtp-cert.sh") + "\" \"" + certs + "\"");
            m_Mails = m_Install.Folder("mails");
            // The lambda turns the chosen port into the server's command-line arguments; the user
            // and password match the report settings stored below.
            m_Server = new StandIn("smtpserver.py", port => port + " reports reportsecret \"" + m_Mails + "\" \"" + certs + "\"");

            m_Install.SetMachineValues(null, "User", "demo");
            m_Install.SetMachineValues(@"SOFTWARE\Dorvilor\Print2Fax", "ReportSmtpServer", "localhost", "ReportSmtpPort", m_Server.Port.ToString(),
                "ReportUser", "reports", "ReportPassword", "reportsecret", "ReportFrom", "print2fax@localhost", "ReportTo", "support@localhost");
            m_Install.Context.SetEMail("demo@example.com");
            File.WriteAllText(m_Install.Folder("log/PrintFaxProcessor.log"), "a logged line\n");
        }

        public void Dispose()
        {
            m_Server.Dispose();
        }

        [Fact]
        public void LogFolderIsMailedAsAZip()
        {
            Assert.True(ReportUtils.SendErrorReport(m_Install.Context));

            string mail = File.ReadAllText(Directory.GetFiles(m_Mails).Single());
            Assert.Matches("(?m)^From: print2fax@localhost", mail);
            Assert.Matches("(?m)^To: support@localhost", mail);
            Assert.Matches("(?m)^Subject: Print2Fax Log from demo email: demo@example.com", mail);
            // Captures the encoded body that follows the blank line after the zip part's headers;
            // Singleline lets the lazy match run across header lines.
            Match zip = Regex.Match(mail, "Content-Type: application/zip.*?\r?\n\r?\n(?<data>[A-Za-z0-9+/=\r\n]+)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            using (ZipFile archive = ZipFile.Read(new MemoryStream(Convert.FromBase64String(zip.Groups["data"].Value))))
            using (StreamReader reader = new StreamReader(archive["PrintFaxProcessor.log"].OpenReader()))
            {
                Assert.Equal("a logged line\n", reader.ReadToEnd());
            }
        }

        [Fact]
        public void RefusedPasswordGivesFalse()
        {
            m_Install.SetMachineValues(@"SOFTWARE\Dorvilor\Print2Fax", "ReportPassword", "wrong");

            Assert.False(ReportUtils.SendErrorReport(m_Install.Context));
            // A refused login returns false and leaves no mail behind; the mail folder may not
            // exist at all.
            Assert.False(Directory.Exists(m_Mails) && Directory.GetFiles(m_Mails).Any());
        }
    }
}

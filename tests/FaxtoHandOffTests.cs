/*
 * Tests the hand-off of a printed file to a registered faxto link handler. installWithHandler
 * copies a recording explorer.exe into the install, registers it as the open command of a class
 * key, puts its folder first on PATH and sets the folder where it writes the link it receives. One
 * test runs Program.Main on a PostScript file and checks the PDF in the fax folder, its text and
 * the log; the other checks that nothing is produced without Ghostscript.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// The program started by the fax printer driver with a faxto handler registered: the shell
    /// stand-in (explorer.exe) on PATH records the link it is handed.
    /// </summary>
    public class FaxtoHandOffTests
    {
        private static TestInstall installWithHandler(bool withGs)
        {
            TestInstall install = new TestInstall(withGs);
            string shell = install.Folder("shell");
            Directory.CreateDirectory(shell);
            File.Copy(Path.Combine(TestInstall.Stubs, "explorer.exe"), Path.Combine(shell, "explorer.exe"));
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"Teleconsole.faxto\shell\open\command"))
            {
                key.SetValue("", "\"" + Path.Combine(shell, "explorer.exe") + "\" %1");
            }
            // PATH entries are separated by a colon here, and the shell folder goes first so that
            // its explorer.exe is found before any other.
            Environment.SetEnvironmentVariable("PATH", shell + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("FAXTO_RECORD_DIR", install.Folder("record"));
            return install;
        }

        [Fact]
        public void PrintedFileIsHandedOnAsAPdfLinkWithoutAWindow()
        {
            TestInstall install = installWithHandler(true);

            // Ghostscript's many warnings do not stall the conversion.
            Program.Main(new[] { install.WritePostScript("Handed on", 5000) });

            string recordFile = install.Folder("record/faxto.log");
            // The handler runs as a separate process, so the test pumps messages until the record
            // file appears.
            Ui.PumpUntil(() => File.Exists(recordFile));
            string pdf = Directory.GetFiles(install.Folder("fax")).Single();
            Assert.Equal("faxto://" + pdf, File.ReadAllText(recordFile).Trim());
            Assert.Equal("Handed on", TestInstall.ReadPdfText(pdf));
            Assert.Contains("Send(", File.ReadAllText(install.Folder("log/PrintFaxProcessor.log")));
        }

        [Fact]
        public void NothingIsHandedOnWithoutGhostscript()
        {
            TestInstall install = installWithHandler(false);

            new SendFaxService(install.Context).Send(install.WritePostScript());

            // Waits briefly so that any handler started by mistake would have written its record
            // before the checks.
            Thread.Sleep(500);
            Assert.False(Directory.Exists(install.Folder("record")));
            Assert.Empty(Directory.GetFiles(install.Folder("fax")));
        }
    }
}

/*
 * Sets up a separate installation per test and provides helpers for running processes and driving
 * the user interface. TestInstall creates folders under a new temporary root, copies in the stub
 * executables, clears the application's registry keys and writes the folder locations there.
 * StandIn starts a server script on a free local port and waits until it accepts connections, and
 * Ui pumps the message loop and answers modal windows from timers on the test thread. Parallel
 * runs are disabled for the assembly because every test rewrites the same registry keys and uses
 * the shared open-forms list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// What the installer stand-in (stubs/install.sh) lays out, for one test: the folders under a
    /// new temp folder and the settings in the test run's own registry (tests.runsettings).
    /// </summary>
    public class TestInstall
    {
        /// <summary>
        /// From the test binaries' base directory, four levels up reaches the folder that holds
        /// stubs.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// A new GUID per instance gives each test its own folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "print2fax-tests", Guid.NewGuid().ToString("N"));
        public readonly AppContext Context = new AppContext("PrintFaxProcessor");

        public TestInstall(bool withGs = true, bool withMapiUtils = false)
        {
            foreach (string folder in new[] { "app/gs", "data", "tmp", "log", "fax" })
            {
                Directory.CreateDirectory(Path.Combine(Root, folder));
            }
            // Tests that need no PDF conversion pass false, so gswin32c.exe is absent.
            if (withGs)
            {
                File.Copy(Path.Combine(Stubs, "gswin32c.exe"), Path.Combine(Root, "app/gs/gswin32c.exe"));
            }
            if (withMapiUtils)
            {
                File.Copy(Path.Combine(Stubs, "MapiUtils.exe"), Path.Combine(Root, "app/MapiUtils.exe"));
            }
            File.Copy("/usr/share/fonts/truetype/font-awesome/fontawesome-webfont.ttf", Path.Combine(Root, "app/fontawesome-webfont.ttf"));

            // Passing false means absent keys are skipped without an exception, so each test
            // starts from empty settings.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Dorvilor", false);
            Registry.ClassesRoot.DeleteSubKeyTree("Teleconsole.faxto", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Dorvilor", false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dorvilor\Print2Fax"))
            {
                key.SetValue("InstallDir", Path.Combine(Root, "app"));
                key.SetValue("DataDir", Path.Combine(Root, "data"));
                key.SetValue("TmpDir", Path.Combine(Root, "tmp"));
                key.SetValue("LogDir", Path.Combine(Root, "log"));
                key.SetValue("FaxDir", Path.Combine(Root, "fax"));
            }
        }

        public string Folder(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>
        /// Sets values under the main key (ApiUrl, User, Password) or, with a key name, under
        /// that key.
        /// </summary>
        public void SetMachineValues(string keyName, params string[] namesAndValues)
        {
            // Values come as name, value pairs; null selects the main key, and the key is created
            // when missing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName ?? @"SOFTWARE\Dorvilor"))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// A one-page PostScript file, as the fax printer driver prints it, that has Ghostscript
        /// write the given number of warning lines to its error stream.
        /// </summary>
        public string WritePostScript(string text = "Test fax page", int warnings = 0)
        {
            string fileName = Path.Combine(Root, "page.ps");
            // The repeat loop writes one line to Ghostscript's error stream per requested warning;
            // the text becomes a PostScript string literal. Each call overwrites the same page.ps.
            File.WriteAllText(fileName, "%!PS\n" + warnings + " { (%stderr) (w) file (warning: a driver line\\n) writestring } repeat\n" +
                "/Helvetica findfont 24 scalefont setfont\n72 700 moveto (" + text + ") show\nshowpage\n");
            return fileName;
        }

        public static string ReadPdfText(string pdfFileName)
        {
            // The txtwrite device writes the PDF's text to standard output, and the output is
            // trimmed.
            return Run("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=txtwrite -sOutputFile=- \"" + pdfFileName + "\"").Trim();
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so a child that fills the
                // pipe cannot block both sides.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    /// <summary>
    /// A stand-in server from stubs/ on a free local port, stopped on Dispose.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly int Port;
        private readonly Process m_Process;

        public StandIn(string script, Func<int, string> arguments)
        {
            // Binding to port 0 makes the system pick a free port, which is released again so the
            // script can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            m_Process = Process.Start(new ProcessStartInfo(Path.Combine(TestInstall.Stubs, script), arguments(Port)) { UseShellExecute = false });
            // Tries up to 100 connects 100 ms apart, about 10 seconds, and returns on the first
            // one that succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException(script + " did not start");
        }

        public void Dispose()
        {
            // Kills the server and waits for it to exit before the next test starts another one.
            m_Process.Kill();
            m_Process.WaitForExit();
        }
    }

    /// <summary>
    /// Drives the windows as a user would, on the test's thread.
    /// </summary>
    public static class Ui
    {
        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested controls, and Single fails unless exactly one control has the
            // name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void PumpUntil(Func<bool> condition, int milliseconds = 30000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // DoEvents runs the pending window messages and timer ticks on this thread, which
                // is what lets the forms under test make progress while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Answers the next window of type name windowType within 30 s, from inside the message
        /// loop of the modal window itself.
        /// </summary>
        public static void OnNextWindow(string windowType, Action<Form> answer)
        {
            // A Windows Forms timer ticks on the thread's message loop, including the loop of a
            // modal window, so it can answer a window that blocks the caller.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 50 };
            DateTime end = DateTime.Now.AddSeconds(30);
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == windowType && f.Visible);
                // The timer is stopped once a match is found or after 30 seconds, so each call
                // answers at most one window.
                if (form != null || DateTime.Now > end)
                {
                    timer.Dispose();
                }
                if (form != null)
                {
                    answer(form);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Answers the next message box with the given button; the returned holder receives its
        /// text.
        /// </summary>
        public static string[] AnswerMessageBox(string button)
        {
            string[] text = new string[1];
            OnNextWindow("MessageBoxForm", box =>
            {
                // The box's text is read from its non-public field msgbox_text.
                text[0] = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                // Button texts may contain '&' mnemonic markers, so they are removed before
                // comparing with the requested button.
                box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick();
            });
            // The array is returned empty and filled only when the box appears, so callers poll
            // its first element.
            return text;
        }
    }
}

using log4net;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;

namespace PrintFaxProcessor
{
    /// <summary>
    /// Service for pdf drivers in Windows OS which to send a fax document for an external fax service,
    /// e.g: Teleconsole.
    /// </summary>
    public class SendFaxService
    {
        private readonly AppContext m_Context;
        private readonly ILog m_Logger = LogManager.GetLogger(typeof(SendFaxService));

        public SendFaxService(AppContext context)
        {
            m_Context = context;
        }

        /// <summary>
        /// Prepare and send fax data for sending.
        /// </summary>
        /// <param name="inputFile">Input file to send.</param>
        public void Send(string inputFile)
        {
            try
            {
                m_Logger.Info($"Send({inputFile})");

                // detect Teleconsole is installed
                RegistryKey classesKey = Registry.ClassesRoot;
                bool hasTeleconsole = false;
                // A registry failure is only logged, and whatever hasTeleconsole holds at that
                // point picks the route.
                try
                {
                    hasTeleconsole = classesKey.GetSubKeyNames().Any(e => e.Equals("Teleconsole.faxto", StringComparison.OrdinalIgnoreCase));
                    m_Logger.Info("Found Teleconsole key " + hasTeleconsole);

                    if (hasTeleconsole)
                    {
                        var handlerKey = classesKey.OpenSubKey("Teleconsole.faxto\\shell\\open\\command");
                        // If the class key exists but has no open command, hasTeleconsole stays
                        // true and the faxto route is still taken.
                        if (handlerKey != null)
                        {
                            m_Logger.Info("Found Teleconsole open subkey");
                            string execCmd = (string)handlerKey.GetValue("");
                            //cut handler program path
                            if (execCmd != null)
                            {
                                // Takes the text between the first two quotes: "\"C:\App\tc.exe\"
                                // \"%1\"" yields C:\App\tc.exe. An unquoted command is kept whole,
                                // arguments included, so the File.Exists check below would fail on
                                // it.
                                int iStart = execCmd.IndexOf('\"');
                                if (iStart >= 0)
                                {
                                    int iEnd = execCmd.IndexOf('\"', iStart + 1);
                                    if (iEnd > iStart)
                                    {
                                        execCmd = execCmd.Substring(iStart + 1, iEnd - iStart - 1);
                                    }
                                }
                            }

                            //check the handler program path
                            hasTeleconsole = execCmd != null ? File.Exists(execCmd) : false;
                            m_Logger.Info($"path '{execCmd}' exists {hasTeleconsole}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Search Teleconsole failed.", ex);
                }

                if (hasTeleconsole)
                {
                    sendToTeleconsole(inputFile);
                }
                else
                {
                    sendWithApi(inputFile);
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("Send() failed.", ex);
            }
        }

        private void sendWithApi(string inputFile)
        {
            // Application.Run starts a message loop on this thread and blocks until the form
            // closes.
            Application.Run(new SendFaxExtForm(m_Context, inputFile));
        }

        private void sendToTeleconsole(string inputFile)
        {
            string strFile = PreparePdfFaxData(inputFile, "teleconsole");
            string sLinkParms = "faxto://" + strFile;
            m_Logger.Info("Call " + sLinkParms);
            Process.Start("explorer.exe", sLinkParms);
        }

        /// <summary>
        /// Prepare pdf fax data with input postscript file.
        /// </summary>
        /// <param name="inputFile">Input postcript file.</param>
        /// <param name="namePfx">The output pdf-document name prefix.</param>
        /// <returns>Output pdf file name.</returns>
        internal string PreparePdfFaxData(string inputFile, string namePfx)
        {
            try
            {
                if (!File.Exists(inputFile))
                {
                    throw new InternalApplicationError("Absent input file");
                }
                // The timestamp uses the 24-hour "HH", so 09:00 and 21:00 on the same day give
                // different names.
                string output_file = m_Context.GetFaxFolder() + "\\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + "_" + namePfx + ".pdf";
                // Runs Ghostscript as a pdfwrite conversion that exits when done without prompting
                // (-dBATCH -dNOPAUSE). Both paths are quoted so spaces in folder names survive.
                string parms = "-P -q -dBATCH -dNOPAUSE -dCompatibilityLevel=1.4 -dNOTRANSPARENCY -sDEVICE=pdfwrite -sOutputFile=\"" + output_file + "\" \"" + inputFile + "\"";
                m_Logger.Info($"pdfwriter: {parms}");
                // Checks for the bundled executable, so a missing install gives a clear error
                // rather than a failed process start.
                if (!File.Exists(m_Context.GetAppFolder() + "\\gs\\gswin32c.exe"))
                {
                    throw new InternalApplicationError("No GS processor found at: " + m_Context.GetAppFolder() + "\\gs\\");
                }
                var gs_proc = new Process();
                // These environment overrides and the stream redirects take effect only because
                // UseShellExecute is false. They point temp files and the Ghostscript libraries at
                // the application's own folders.
                gs_proc.StartInfo.EnvironmentVariables["TMP"] = m_Context.GetTempFolder();
                gs_proc.StartInfo.EnvironmentVariables["TEMP"] = m_Context.GetTempFolder();
                gs_proc.StartInfo.EnvironmentVariables["GS_LIB"] = m_Context.GetAppFolder() + "\\gs\\lib\\";
                gs_proc.StartInfo.EnvironmentVariables["GS_DLL"] = m_Context.GetAppFolder() + "\\gs\\gsdll32.dll";
                gs_proc.StartInfo.FileName = m_Context.GetAppFolder() + "\\gs\\gswin32c.exe";
                gs_proc.StartInfo.CreateNoWindow = true;
                gs_proc.StartInfo.UseShellExecute = false;
                gs_proc.StartInfo.RedirectStandardError = true;
                gs_proc.StartInfo.RedirectStandardOutput = true;
                gs_proc.StartInfo.Arguments = parms; 
                gs_proc.Start();
                // Both streams are read to the end before WaitForExit so a full pipe buffer cannot
                // stall the child. Stderr is read in the background while stdout is read, so heavy
                // output on either stream does not block.
                Task<string> p_error_task = gs_proc.StandardError.ReadToEndAsync();
                string p_out = gs_proc.StandardOutput.ReadToEnd();
                string p_error = p_error_task.Result;
                gs_proc.WaitForExit();
                // On a nonzero exit, both captured streams are logged before throwing.
                if (gs_proc.ExitCode != 0)
                {
                    m_Logger.Info("Process output: " + p_out);
                    m_Logger.Info("Process error: " + p_error);
                    throw new InternalApplicationError("gswin32c execution failed. Code=" + gs_proc.ExitCode);
                }
                // A zero exit code alone is not trusted; the PDF must actually exist.
                if (!File.Exists(output_file))
                {
                    throw new InternalApplicationError("Absent output file");
                }

                return output_file;
            }
            catch (Exception ex)
            {
                m_Logger.Error("PreparePdfFaxData() failed.", ex);
                // Rethrown after logging, so the caller's catch logs the error again and no faxto
                // link is opened.
                throw;
            }
        }

    }
}

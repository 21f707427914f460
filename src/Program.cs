using System;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace PrintFaxProcessor
{
    /// <summary>
    /// The fax printer driver starts the program with the printed PostScript file as its one
    /// argument.
    /// </summary>
    public static class Program
    {
        private const string cAppName = "PrintFaxProcessor";

        [STAThread]
        public static void Main(string[] args)
        {
            AppContext context = new AppContext(cAppName);
            configureLogging(context);

            ILog logger = LogManager.GetLogger(typeof(Program));
            if (args.Length != 1)
            {
                logger.Error("Usage: PrintFaxProcessor.exe <postscript file>");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            context.CheckContactsProvider();
            new SendFaxService(context).Send(args[0]);
        }

        /// <summary>
        /// The loggers write into the log folder, which ReportUtils mails as the error report.
        /// </summary>
        private static void configureLogging(AppContext context)
        {
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();

            FileAppender appender = new FileAppender();
            appender.File = Path.Combine(context.GetLogFolder(), cAppName + ".log");
            appender.AppendToFile = true;
            appender.Layout = layout;
            appender.ActivateOptions();

            BasicConfigurator.Configure(appender);
        }
    }
}

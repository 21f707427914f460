/*
 * Packs the log folder into a temporary zip file and emails it through the report SMTP account
 * read from the AppContext. SendErrorReport writes the zip first, then logs the server, account
 * and addresses with the password masked, then sends the mail over SSL with the zip attached. It
 * returns true after a send and false when any step throws, logging the exception instead of
 * passing it on.
 */
using System;
using System.Net;
using System.Net.Mail;
using Ionic.Zip;
using log4net;

namespace PrintFaxProcessor
{
    public class ReportUtils
    {
        public static bool SendErrorReport(AppContext context)
        {
            try
            {
                string errorReportFile = context.CreateTempFileName("zip");
                using (ZipFile zip = new ZipFile())
                {
                    zip.AddDirectory(context.GetLogFolder());
                    zip.Save(errorReportFile);
                }

                ILog logger = LogManager.GetLogger(typeof(ReportUtils));

                logger.Info("Server : " + context.GetReportSmtpServer() + ":" + context.GetReportSmtpPort());
                logger.Info("Account: [" + context.GetReportSmtpUser() + "] / [***]");
                logger.Info("From/To: " + context.GetReportSmtpFrom() + " " + context.GetReportSmtpTo());


                using (SmtpClient smtp = new SmtpClient(context.GetReportSmtpServer(), context.GetReportSmtpPort()))
                {
                    smtp.UseDefaultCredentials = false;

                    smtp.Credentials = new NetworkCredential(context.GetReportSmtpUser(), context.GetReportSmtpPassword());

                    MailMessage mail = new MailMessage(context.GetReportSmtpFrom(), context.GetReportSmtpTo());

                    mail.Subject = "Print2Fax Log from " + context.GetUserName() + " email: " + context.GetEMail();
                    mail.Body = "The log files are attached.";

                    // Attached with an application/zip content type; the subject carries the user
                    // name and email from the context.
                    mail.Attachments.Add(new Attachment(errorReportFile, "application/zip"));

                    // SSL is switched on before Send, and the password goes only into the
                    // credentials, never into the log.
                    smtp.EnableSsl = true;

                    smtp.Send(mail);

                    return true;
                }
            }
            catch(Exception ex)
            {
                LogManager.GetLogger(typeof(ReportUtils)).Error("SendErrorReport failed", ex);
                return false;
            }
        }

    }
}

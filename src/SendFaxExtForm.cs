/*
 * Lets the user pick or type a fax number and sends the printed input file through a fax API
 * client on a background thread. onSendClick creates a new FaxApiRestClient for each send,
 * registers the form as its progress receiver and starts sendFax. sendFax fills in the sender
 * number from the profile when needed, converts the file to PDF, encodes it into a temp file and
 * sends it. Progress and the final result come back to the UI thread through BeginInvoke into
 * OnProgress and onSendFinished. The UI thread and the worker share m_Sending and
 * m_CancelRequested, and both Cancel and closing the window set the flag and tell the client to
 * cancel.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace PrintFaxProcessor
{
    /// <summary>
    /// The main window for sending the printed file through the fax service: the number is typed
    /// in a ContactsCombo, and Send runs the send off the UI thread while the progress bar follows
    /// it.
    /// </summary>
    public class SendFaxExtForm : Form, IOperationProgressUIProvider
    {
        #region Fields

        /// <summary>
        /// Holds the settings and credentials; sendFax writes the sender number and e-mail back
        /// into it, and onSendFinished stores the last number sent.
        /// </summary>
        private AppContext m_Context = null;
        /// <summary>
        /// Path of the printed file; it is converted again on each send, so Send can be pressed
        /// again after a failure.
        /// </summary>
        private string m_InputFile = null;

        /// <summary>
        /// Null until the first Send click, which is why OnFormClosing and onCancelClick use it
        /// only while m_Sending is true.
        /// </summary>
        private IFaxApiClient m_FaxApiClient = null;
        /// <summary>
        /// Written only on the UI thread through setSending; OnFormClosing and onCancelClick read
        /// it to choose between cancelling and closing.
        /// </summary>
        private bool m_Sending = false;
        // The client resets its own cancel flag at each call, so a cancel is also kept here.
        private volatile bool m_CancelRequested = false;

        private ILog m_Logger = LogManager.GetLogger(typeof(SendFaxExtForm));

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label m_NumberLabel;
        private PrintFaxProcessor.ContactsCombo m_ContactsCombo;
        private System.Windows.Forms.ProgressBar m_ProgressBar;
        private PrintFaxProcessor.SendButton m_SendButton;
        private System.Windows.Forms.Button m_CancelButton;

        #region Constructor

        /// <summary>
        /// InitializeComponent must run first so that m_ContactsCombo exists before Init gets the
        /// context.
        /// </summary>
        public SendFaxExtForm(AppContext context, string inputFile)
        {
            InitializeComponent();

            m_Context = context;
            m_InputFile = inputFile;
            m_ContactsCombo.Init(m_Context);
        }

        #endregion

        #region IOperationProgressUIProvider

        public void OnProgress(int percentage)
        {
            // Called from the client's thread; BeginInvoke posts the update to the UI thread
            // without making the sender wait, and the value must fit the bar's default range of 0
            // to 100.
            BeginInvoke((MethodInvoker)delegate { m_ProgressBar.Value = percentage; });
        }

        #endregion

        #region Override methods

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window during a send stops the send.
            if (m_Sending)
            {
                // The local flag is set before Cancel so the worker still sees it after the client
                // resets its own; detaching first stops further progress posts to a closing form.
                m_CancelRequested = true;
                m_FaxApiClient.DetachProgressUI();
                m_FaxApiClient.Cancel();
            }
            base.OnFormClosing(e);
        }

        #endregion

        #region Private methods

        private void setSending(bool sending)
        {
            m_Sending = sending;
            m_ContactsCombo.Enabled = !sending;
            // After a send, Send is enabled again only if the number still in the box passes
            // CheckPhone.
            m_SendButton.Enabled = !sending && StringUtils.CheckPhone(m_ContactsCombo.GetPhoneNumber());
        }

        /// <summary>
        /// Runs on the worker thread. The sender number and e-mail are fetched once from the
        /// profile, the printed file is made a PDF, base64-encoded into a temp file and sent.
        /// </summary>
        private void sendFax(string number)
        {
            bool sent = false;
            string message = null;
            string dataFileName = null;
            try
            {
                // The profile is fetched only when no sender number is stored, so later sends skip
                // this call; a null profile leaves the context as it was and the send goes on.
                if (string.IsNullOrWhiteSpace(m_Context.GetSNumber()))
                {
                    Profile profile = m_FaxApiClient.GetProfile(m_Context.GetUserName(), m_Context.GetPassword());
                    if (profile != null)
                    {
                        m_Context.SetEMail(profile.EMail);
                        m_Context.SetSNumber(profile.SNumber);
                    }
                }

                // A cancel that arrives during the profile call stops the send here, before the
                // PDF conversion starts.
                if (!m_CancelRequested)
                {
                    string pdfFileName = new SendFaxService(m_Context).PreparePdfFaxData(m_InputFile, "fax");
                    dataFileName = m_Context.CreateTempFileName("txt");
                    FaxUtils.EncodeDataFile(pdfFileName, dataFileName);
                    // Checked again after encoding, so a cancel during the conversion skips the
                    // upload; sent is true only when SendFax itself returns true.
                    sent = !m_CancelRequested && m_FaxApiClient.SendFax(number, dataFileName);
                }
            }
            catch (ServerAuthError)
            {
                // The service errors are caught before the general catch and turned into user
                // text; any other exception is logged, and its own message is shown.
                message = "The fax service refused the user name or password.";
            }
            catch (AccountConfigurationError)
            {
                message = "The fax service account is not set up.";
            }
            catch (NetworkingError)
            {
                message = "The fax service cannot be reached. Please check the network connection.";
            }
            catch (Exception ex)
            {
                m_Logger.Error("sendFax() failed.", ex);
                message = ex.Message;
            }
            finally
            {
                if (dataFileName != null)
                {
                    // The encoded temp file is removed after success, failure or cancel alike;
                    // dataFileName is still null if the failure came before a name was made.
                    File.Delete(dataFileName);
                }
            }

            // A cancelled send ends without a message.
            if (m_CancelRequested && !sent)
            {
                // If SendFax already returned true, the cancel came too late, and the success path
                // below still runs.
                message = null;
            }

            try
            {
                // onSendFinished touches controls and shows message boxes, so it has to run on the
                // UI thread.
                BeginInvoke((MethodInvoker)delegate { onSendFinished(number, sent, message); });
            }
            catch (InvalidOperationException)
            {
                // The window was closed during the send.
            }
        }

        private void onSendFinished(string number, bool sent, string message)
        {
            // Detaching stops the client from reporting more progress to this form before the
            // controls are reset.
            m_FaxApiClient.DetachProgressUI();
            setSending(false);
            m_ProgressBar.Value = 0;

            if (sent)
            {
                m_Logger.Info("Fax sent to " + number);
                // Only a number that was sent successfully is stored as recent; the window closes
                // once the message is dismissed.
                m_Context.SetLastNumber(number);
                MessageBox.Show(this, "The fax has been sent.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            else if (message != null)
            {
                // A result with no message, such as a cancel or a SendFax that returned false
                // without throwing, shows nothing.
                MessageBox.Show(this, "The fax was not sent. " + message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Event handling

        private void onNumberChanged(object sender, EventArgs e)
        {
            m_SendButton.Enabled = !m_Sending && StringUtils.CheckPhone(m_ContactsCombo.GetPhoneNumber());
        }

        private void onSendClick(object sender, EventArgs e)
        {
            // The number is trimmed here, while the button state was computed on the untrimmed
            // text.
            string number = StringUtils.TrimPhone(m_ContactsCombo.GetPhoneNumber());

            // Cleared before the thread starts, so a cancel left over from an earlier send does
            // not stop this one.
            m_CancelRequested = false;
            m_FaxApiClient = new FaxApiRestClient(m_Context);
            m_FaxApiClient.SetProgressUIProvider(this);
            setSending(true);

            // The number is captured in the closure, so edits made during the send do not change
            // it; IsBackground lets the process exit without waiting for the thread.
            Thread thread = new Thread(() => sendFax(number));
            thread.IsBackground = true;
            thread.Start();
        }

        private void onCancelClick(object sender, EventArgs e)
        {
            if (m_Sending)
            {
                // While a send runs, Cancel leaves the window open, and onSendFinished enables the
                // controls again once the worker returns.
                m_CancelRequested = true;
                m_FaxApiClient.Cancel();
            }
            else
            {
                Close();
            }
        }

        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_NumberLabel = new System.Windows.Forms.Label();
            this.m_ContactsCombo = new PrintFaxProcessor.ContactsCombo();
            this.m_ProgressBar = new System.Windows.Forms.ProgressBar();
            this.m_SendButton = new PrintFaxProcessor.SendButton();
            this.m_CancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // m_NumberLabel
            // 
            this.m_NumberLabel.AutoSize = true;
            this.m_NumberLabel.Location = new System.Drawing.Point(12, 14);
            this.m_NumberLabel.Name = "m_NumberLabel";
            this.m_NumberLabel.Size = new System.Drawing.Size(64, 13);
            this.m_NumberLabel.TabIndex = 0;
            this.m_NumberLabel.Text = "Fax number:";
            // 
            // m_ContactsCombo
            // 
            this.m_ContactsCombo.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.m_ContactsCombo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_ContactsCombo.Location = new System.Drawing.Point(15, 32);
            this.m_ContactsCombo.Name = "m_ContactsCombo";
            this.m_ContactsCombo.Size = new System.Drawing.Size(357, 26);
            this.m_ContactsCombo.TabIndex = 1;
            this.m_ContactsCombo.NumberChanged += new System.EventHandler(this.onNumberChanged);
            // 
            // m_ProgressBar
            // 
            this.m_ProgressBar.Location = new System.Drawing.Point(15, 72);
            this.m_ProgressBar.Name = "m_ProgressBar";
            this.m_ProgressBar.Size = new System.Drawing.Size(357, 14);
            this.m_ProgressBar.TabIndex = 2;
            // 
            // m_SendButton
            // 
            this.m_SendButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(76)))), ((int)(((byte)(175)))), ((int)(((byte)(80)))));
            this.m_SendButton.Enabled = false;
            this.m_SendButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_SendButton.ForeColor = System.Drawing.Color.White;
            this.m_SendButton.Location = new System.Drawing.Point(216, 100);
            this.m_SendButton.Name = "m_SendButton";
            this.m_SendButton.Size = new System.Drawing.Size(75, 28);
            this.m_SendButton.TabIndex = 3;
            this.m_SendButton.Text = "Send";
            this.m_SendButton.UseVisualStyleBackColor = false;
            this.m_SendButton.Click += new System.EventHandler(this.onSendClick);
            // 
            // m_CancelButton
            // 
            this.m_CancelButton.Location = new System.Drawing.Point(297, 100);
            this.m_CancelButton.Name = "m_CancelButton";
            this.m_CancelButton.Size = new System.Drawing.Size(75, 28);
            this.m_CancelButton.TabIndex = 4;
            this.m_CancelButton.Text = "Cancel";
            this.m_CancelButton.UseVisualStyleBackColor = true;
            this.m_CancelButton.Click += new System.EventHandler(this.onCancelClick);
            // 
            // SendFaxExtForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 140);
            this.Controls.Add(this.m_NumberLabel);
            this.Controls.Add(this.m_ContactsCombo);
            this.Controls.Add(this.m_ProgressBar);
            this.Controls.Add(this.m_SendButton);
            this.Controls.Add(this.m_CancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "SendFaxExtForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Send Fax";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}

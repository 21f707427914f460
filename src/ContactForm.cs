/*
 * Edits a Contact object in place through a modal dialog. The constructor loads the type list, the
 * name and the phones into the controls. OK commits any pending grid edit, checks the name,
 * rebuilds the phone list from the grid rows and writes both back to the contact. Cancel closes
 * through the button's preset DialogResult without touching the contact. Delete also closes with
 * OK but changes nothing, so the caller has to read Deleted before it treats OK as a save.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;

namespace PrintFaxProcessor
{
    /// <summary>
    /// Edits a contact of the internal contacts book in place: its name and its phones. OK keeps
    /// the edits, Cancel leaves the contact as it was, and Delete, once confirmed, sets Deleted
    /// and closes with OK.
    /// </summary>
    public class ContactForm : Form
    {
        #region Fields

        private AppContext m_Context = null;
        /// <summary>
        /// The caller's object: its Name and Phones are assigned only by onOkClick, and only after
        /// every check has passed.
        /// </summary>
        private Contact m_Contact = null;
        /// <summary>
        /// Read through Deleted once the dialog has closed with OK.
        /// </summary>
        private bool m_Deleted = false;

        private ILog m_Logger = LogManager.GetLogger(typeof(ContactForm));

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label m_NameLabel;
        private System.Windows.Forms.TextBox m_NameTextBox;
        private System.Windows.Forms.Label m_PhonesLabel;
        private System.Windows.Forms.DataGridView m_PhonesGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_NumberColumn;
        private System.Windows.Forms.DataGridViewComboBoxColumn m_TypeColumn;
        private System.Windows.Forms.Button m_AddPhoneButton;
        private System.Windows.Forms.Button m_RemovePhoneButton;
        private System.Windows.Forms.Button m_DeleteButton;
        private System.Windows.Forms.Button m_OkButton;
        private System.Windows.Forms.Button m_CancelButton;

        #region Properties

        /// <summary>
        /// True when the user confirmed deleting the contact.
        /// </summary>
        public bool Deleted { get { return m_Deleted; } }

        #endregion

        #region Constructor

        public ContactForm(AppContext context, Contact contact)
        {
            InitializeComponent();

            m_Context = context;
            m_Contact = contact;

            // The combo items are the TypeName of each enum value, taken from a throwaway Phone
            // with a null number, so the TypeName strings put into rows below match one of the
            // items.
            foreach (Contact.Phone.PhoneType type in Enum.GetValues(typeof(Contact.Phone.PhoneType)))
            {
                m_TypeColumn.Items.Add(new Contact.Phone(null, type).TypeName);
            }

            m_NameTextBox.Text = contact.Name;
            // A null Phones list leaves the grid empty.
            if (contact.Phones != null)
            {
                foreach (Contact.Phone phone in contact.Phones)
                {
                    m_PhonesGrid.Rows.Add(phone.Number, phone.TypeName);
                }
            }

            // Only a contact already in the book can be deleted.
            IContactsProvider provider = m_Context.GetContactsProvider();
            // A null provider also hides the button.
            m_DeleteButton.Visible = provider != null && provider.ContactExists(contact.EntryId);
        }

        #endregion

        #region Event handling

        private void onAddPhoneClick(object sender, EventArgs e)
        {
            // The new row has an empty number and the Fax type, and its number cell becomes
            // current in edit mode so the user can type at once.
            int rowIdx = m_PhonesGrid.Rows.Add("", new Contact.Phone(null, Contact.Phone.PhoneType.Fax).TypeName);
            m_PhonesGrid.CurrentCell = m_PhonesGrid.Rows[rowIdx].Cells[m_NumberColumn.Index];
            m_PhonesGrid.BeginEdit(true);
        }

        private void onRemovePhoneClick(object sender, EventArgs e)
        {
            // CurrentRow is null when the grid has no rows, and the click then does nothing.
            if (m_PhonesGrid.CurrentRow != null)
            {
                m_PhonesGrid.Rows.Remove(m_PhonesGrid.CurrentRow);
            }
        }

        private void onDeleteClick(object sender, EventArgs e)
        {
            if (MessageBox.Show("Delete the contact \"" + m_Contact.Name + "\"?", "Contact",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The contact's fields stay as they were; only the flag tells the caller to delete
                // it.
                m_Deleted = true;
                DialogResult = DialogResult.OK;
            }
        }

        private void onOkClick(object sender, EventArgs e)
        {
            try
            {
                // Commits the cell being edited, so a number still being typed is in the cell's
                // Value when the rows are read below.
                m_PhonesGrid.EndEdit();

                string name = m_NameTextBox.Text.Trim();
                // A blank or whitespace-only name keeps the dialog open: DialogResult is not set
                // and the contact is left unchanged.
                if (name.Length == 0)
                {
                    MessageBox.Show("Please enter the contact's name.", "Contact", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_NameTextBox.Focus();
                    return;
                }

                List<Contact.Phone> phones = new List<Contact.Phone>();
                foreach (DataGridViewRow row in m_PhonesGrid.Rows)
                {
                    // Convert.ToString turns a null cell into "", so rows with an empty or blank
                    // number are dropped. For example, rows " 555 " Fax and "" Other give one
                    // phone, "555".
                    string number = Convert.ToString(row.Cells[m_NumberColumn.Index].Value).Trim();
                    if (number.Length > 0)
                    {
                        // A blank type name maps to Other.
                        Contact.Phone phone = new Contact.Phone();
                        phone.Number = number;
                        phone.TypeName = Convert.ToString(row.Cells[m_TypeColumn.Index].Value);
                        phones.Add(phone);
                    }
                }

                // The contact is assigned only after all rows are read, and Phones is replaced by
                // a new list rather than changed in place.
                m_Contact.Name = name;
                m_Contact.Phones = phones;
                DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                // The error is only logged and the dialog stays open.
                m_Logger.Error("onOkClick() failed.", exc);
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
            this.m_NameLabel = new System.Windows.Forms.Label();
            this.m_NameTextBox = new System.Windows.Forms.TextBox();
            this.m_PhonesLabel = new System.Windows.Forms.Label();
            this.m_PhonesGrid = new System.Windows.Forms.DataGridView();
            this.m_NumberColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_TypeColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.m_AddPhoneButton = new System.Windows.Forms.Button();
            this.m_RemovePhoneButton = new System.Windows.Forms.Button();
            this.m_DeleteButton = new System.Windows.Forms.Button();
            this.m_OkButton = new System.Windows.Forms.Button();
            this.m_CancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.m_PhonesGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // m_NameLabel
            // 
            this.m_NameLabel.AutoSize = true;
            this.m_NameLabel.Location = new System.Drawing.Point(12, 15);
            this.m_NameLabel.Name = "m_NameLabel";
            this.m_NameLabel.Size = new System.Drawing.Size(38, 13);
            this.m_NameLabel.TabIndex = 0;
            this.m_NameLabel.Text = "Name:";
            // 
            // m_NameTextBox
            // 
            this.m_NameTextBox.Location = new System.Drawing.Point(70, 12);
            this.m_NameTextBox.Name = "m_NameTextBox";
            this.m_NameTextBox.Size = new System.Drawing.Size(302, 20);
            this.m_NameTextBox.TabIndex = 1;
            // 
            // m_PhonesLabel
            // 
            this.m_PhonesLabel.AutoSize = true;
            this.m_PhonesLabel.Location = new System.Drawing.Point(12, 44);
            this.m_PhonesLabel.Name = "m_PhonesLabel";
            this.m_PhonesLabel.Size = new System.Drawing.Size(46, 13);
            this.m_PhonesLabel.TabIndex = 2;
            this.m_PhonesLabel.Text = "Phones:";
            // 
            // m_PhonesGrid
            // 
            this.m_PhonesGrid.AllowUserToAddRows = false;
            this.m_PhonesGrid.AllowUserToDeleteRows = false;
            this.m_PhonesGrid.AllowUserToResizeRows = false;
            this.m_PhonesGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.m_PhonesGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.m_NumberColumn,
            this.m_TypeColumn});
            this.m_PhonesGrid.Location = new System.Drawing.Point(15, 62);
            this.m_PhonesGrid.MultiSelect = false;
            this.m_PhonesGrid.Name = "m_PhonesGrid";
            this.m_PhonesGrid.RowHeadersVisible = false;
            this.m_PhonesGrid.Size = new System.Drawing.Size(357, 130);
            this.m_PhonesGrid.TabIndex = 3;
            // 
            // m_NumberColumn
            // 
            this.m_NumberColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.m_NumberColumn.HeaderText = "Number";
            this.m_NumberColumn.Name = "m_NumberColumn";
            // 
            // m_TypeColumn
            // 
            this.m_TypeColumn.HeaderText = "Type";
            this.m_TypeColumn.Name = "m_TypeColumn";
            this.m_TypeColumn.Width = 120;
            // 
            // m_AddPhoneButton
            // 
            this.m_AddPhoneButton.Location = new System.Drawing.Point(15, 198);
            this.m_AddPhoneButton.Name = "m_AddPhoneButton";
            this.m_AddPhoneButton.Size = new System.Drawing.Size(90, 23);
            this.m_AddPhoneButton.TabIndex = 4;
            this.m_AddPhoneButton.Text = "Add phone";
            this.m_AddPhoneButton.UseVisualStyleBackColor = true;
            this.m_AddPhoneButton.Click += new System.EventHandler(this.onAddPhoneClick);
            // 
            // m_RemovePhoneButton
            // 
            this.m_RemovePhoneButton.Location = new System.Drawing.Point(111, 198);
            this.m_RemovePhoneButton.Name = "m_RemovePhoneButton";
            this.m_RemovePhoneButton.Size = new System.Drawing.Size(100, 23);
            this.m_RemovePhoneButton.TabIndex = 5;
            this.m_RemovePhoneButton.Text = "Remove phone";
            this.m_RemovePhoneButton.UseVisualStyleBackColor = true;
            this.m_RemovePhoneButton.Click += new System.EventHandler(this.onRemovePhoneClick);
            // 
            // m_DeleteButton
            // 
            this.m_DeleteButton.Location = new System.Drawing.Point(15, 236);
            this.m_DeleteButton.Name = "m_DeleteButton";
            this.m_DeleteButton.Size = new System.Drawing.Size(75, 23);
            this.m_DeleteButton.TabIndex = 6;
            this.m_DeleteButton.Text = "Delete";
            this.m_DeleteButton.UseVisualStyleBackColor = true;
            this.m_DeleteButton.Click += new System.EventHandler(this.onDeleteClick);
            // 
            // m_OkButton
            // 
            this.m_OkButton.Location = new System.Drawing.Point(216, 236);
            this.m_OkButton.Name = "m_OkButton";
            this.m_OkButton.Size = new System.Drawing.Size(75, 23);
            this.m_OkButton.TabIndex = 7;
            this.m_OkButton.Text = "OK";
            this.m_OkButton.UseVisualStyleBackColor = true;
            this.m_OkButton.Click += new System.EventHandler(this.onOkClick);
            // 
            // m_CancelButton
            // 
            this.m_CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_CancelButton.Location = new System.Drawing.Point(297, 236);
            this.m_CancelButton.Name = "m_CancelButton";
            this.m_CancelButton.Size = new System.Drawing.Size(75, 23);
            this.m_CancelButton.TabIndex = 8;
            this.m_CancelButton.Text = "Cancel";
            this.m_CancelButton.UseVisualStyleBackColor = true;
            // 
            // ContactForm
            // 
            this.AcceptButton = this.m_OkButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_CancelButton;
            this.ClientSize = new System.Drawing.Size(384, 271);
            this.Controls.Add(this.m_NameLabel);
            this.Controls.Add(this.m_NameTextBox);
            this.Controls.Add(this.m_PhonesLabel);
            this.Controls.Add(this.m_PhonesGrid);
            this.Controls.Add(this.m_AddPhoneButton);
            this.Controls.Add(this.m_RemovePhoneButton);
            this.Controls.Add(this.m_DeleteButton);
            this.Controls.Add(this.m_OkButton);
            this.Controls.Add(this.m_CancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ContactForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Contact";
            ((System.ComponentModel.ISupportInitialize)(this.m_PhonesGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}

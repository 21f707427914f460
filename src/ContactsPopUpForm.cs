/*
 * Shows a borderless, topmost list of ListItem rows under a text box without taking its focus.
 * SetData refills the grid and sets the form's height to fit at most ten rows. The owner moves the
 * current row with MoveLineUp and MoveLineDown and picks it with SelectCurrentItem. A click on a
 * row raises ItemSelected and closes the list. A click on a shown glyph raises ItemRemove or
 * ItemAddToContacts and leaves the list open, so the handler decides what happens next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using log4net;

namespace PrintFaxProcessor
{
    /// <summary>
    /// Drop-down list that ContactsCombo opens under itself: contacts' phones, recent numbers or
    /// autocomplete matches. It never takes the focus from the text box; the keys reach it through
    /// MoveLineUp, MoveLineDown and SelectCurrentItem.
    /// </summary>
    public class ContactsPopUpForm : Form
    {
        #region Inner classes

        /// <summary>
        /// Stored and returned by FormOpenMode; nothing in this class branches on it.
        /// </summary>
        public enum OpenMode
        {
            Contacts,
            History,
            Autocomplete
        }

        /// <summary>
        /// One row: a phone of a contact, or a plain number. The lookup fields hold the match
        /// positions of the typed pattern; -1 means no match.
        /// </summary>
        public class ListItem
        {
            /// <summary>
            /// With a contact set, the row stands for the phone at m_ContactPhoneIdx; otherwise
            /// m_Number is its number.
            /// </summary>
            private Contact m_Contact = null;
            private int m_ContactPhoneIdx = -1;
            private string m_Number = null;
            /// <summary>
            /// Decides whether the row shows the remove glyph.
            /// </summary>
            private bool m_FromHistory = false;

            /// <summary>
            /// Set only through SetLookUpResult and read back through the getters; this class does
            /// nothing else with them.
            /// </summary>
            private int m_NumberIdx = -1;
            private int m_NameIdx = -1;
            private int m_PatternLen = 0;

            /// <summary>
            /// phoneIdx must be a valid index into contact.Phones, because GetPhoneNumber reads it
            /// without a check.
            /// </summary>
            public ListItem(Contact contact, int phoneIdx, bool fromHistory)
            {
                m_Contact = contact;
                m_ContactPhoneIdx = phoneIdx;
                m_FromHistory = fromHistory;
            }

            /// <summary>
            /// No contact is set, so this row offers the add-to-contacts glyph.
            /// </summary>
            public ListItem(string number, bool fromHistory)
            {
                m_Number = number;
                m_FromHistory = fromHistory;
            }

            public Contact GetContact()
            {
                return m_Contact;
            }

            public int GetContactPhoneIdx()
            {
                return m_ContactPhoneIdx;
            }

            public string GetPhoneNumber()
            {
                // Read from the contact on each call rather than copied, so a changed phone shows
                // its new number.
                return (m_Contact != null) ? m_Contact.Phones[m_ContactPhoneIdx].Number : m_Number;
            }

            public bool GetHistory()
            {
                return m_FromHistory;
            }

            public void SetLookUpResult(int numberIdx, int nameIdx, int patternLen)
            {
                m_NumberIdx = numberIdx;
                m_NameIdx = nameIdx;
                m_PatternLen = patternLen;
            }

            public int GetNumberIdx()
            {
                return m_NumberIdx;
            }

            public int GetNameIdx()
            {
                return m_NameIdx;
            }

            public int GetPatternLen()
            {
                return m_PatternLen;
            }

            public override string ToString()
            {
                // A contact row reads as "Name, number"; a plain row shows only the number.
                return (m_Contact != null) ? m_Contact.Name + ", " + GetPhoneNumber() : GetPhoneNumber();
            }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(ListItem item)
            {
                SelectedItem = item;
            }

            public ListItem SelectedItem { get; private set; }
        }

        #endregion

        #region Fields

        // FontAwesome glyphs: "times" removes a recent number, "user-plus" adds it to the contacts.
        private const string cRemoveGlyph = "\uf00d";
        private const string cAddGlyph = "\uf234";
        /// <summary>
        /// Caps the form's height; longer lists scroll through the grid's vertical scroll bar.
        /// </summary>
        private const int cMaxVisibleRows = 10;

        private OpenMode m_OpenMode;

        private ILog m_Logger = LogManager.GetLogger(typeof(ContactsPopUpForm));

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DataGridView m_Grid;
        private PrintFaxProcessor.DataGridViewContactColumn m_ItemColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_RemoveColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn m_AddColumn;

        #region Events

        /// <summary>
        /// The empty delegates let the events be raised with no subscribers.
        /// </summary>
        public event EventHandler<ItemSelectedEventArgs> ItemSelected = delegate { };
        public event EventHandler<ItemSelectedEventArgs> ItemRemove = delegate { };
        public event EventHandler<ItemSelectedEventArgs> ItemAddToContacts = delegate { };

        #endregion

        #region Properties

        public OpenMode FormOpenMode { get { return m_OpenMode; } }

        /// <summary>
        /// Shown without activation, so the text box keeps the focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        #endregion

        #region Constructor

        /// <summary>
        /// The font is given only to the remove and add columns; a null font keeps their designer
        /// style.
        /// </summary>
        public ContactsPopUpForm(OpenMode openMode, Font font)
        {
            InitializeComponent();

            m_OpenMode = openMode;
            if (font != null)
            {
                // libgdiplus (Mono) draws boxes for a font of a PrivateFontCollection; an installed
                // font of the same family draws the glyphs.
                if (Array.Exists(FontFamily.Families, family => family.Name == font.FontFamily.Name))
                {
                    font = new Font(font.FontFamily.Name, font.Size);
                }
                m_RemoveColumn.DefaultCellStyle.Font = font;
                m_AddColumn.DefaultCellStyle.Font = font;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Each call drops all old rows, so the current row is lost.
        /// </summary>
        public void SetData(List<ListItem> items)
        {
            m_Grid.Rows.Clear();
            foreach (ListItem item in items)
            {
                // The ListItem itself becomes the first cell's Value, and the click and select
                // code casts it back. The remove glyph is shown only for history rows, the add
                // glyph only for rows with no contact.
                int rowIdx = m_Grid.Rows.Add(item, item.GetHistory() ? cRemoveGlyph : "", (item.GetContact() == null) ? cAddGlyph : "");
                m_Grid.Rows[rowIdx].Cells[m_RemoveColumn.Index].ToolTipText = item.GetHistory() ? "Remove from recent numbers" : "";
                m_Grid.Rows[rowIdx].Cells[m_AddColumn.Index].ToolTipText = (item.GetContact() == null) ? "Add to contacts" : "";
            }
            // The row count is clamped to 1..cMaxVisibleRows, multiplied by the 24-pixel row
            // height, plus 2 for the grid border. For example, 3 items give 74, no items give 26
            // and 15 items give 242.
            ClientSize = new Size(ClientSize.Width, Math.Max(1, Math.Min(items.Count, cMaxVisibleRows)) * m_Grid.RowTemplate.Height + 2);
        }

        public void MoveLineUp()
        {
            moveLine(-1);
        }

        public void MoveLineDown()
        {
            moveLine(1);
        }

        public void SelectCurrentItem()
        {
            // With no current row, nothing is selected and the list stays open.
            if (m_Grid.CurrentCell != null)
            {
                selectItem(m_Grid.CurrentCell.RowIndex);
            }
        }

        #endregion

        #region Override methods

        protected override void OnShown(EventArgs e)
        {
            // Mono gives the focus to a control of a form right after raising Shown, whatever
            // ShowWithoutActivation says, so the Shown handlers run once that is done.
            BeginInvoke((MethodInvoker)delegate { base.OnShown(e); });
        }

        #endregion

        #region Private methods

        private void moveLine(int step)
        {
            if (m_Grid.Rows.Count > 0)
            {
                // With no current row the start is -1, so both directions land on row 0. Otherwise
                // the index is clamped to the rows: on 3 rows, moving down from row 2 stays on 2.
                int rowIdx = (m_Grid.CurrentCell == null) ? -1 : m_Grid.CurrentCell.RowIndex;
                rowIdx = Math.Max(0, Math.Min(m_Grid.Rows.Count - 1, rowIdx + step));
                m_Grid.CurrentCell = m_Grid.Rows[rowIdx].Cells[m_ItemColumn.Index];
            }
        }

        private void selectItem(int rowIdx)
        {
            // Raised before closing: the handler sets the text while this list still counts as
            // open, so no new autocomplete list is opened for it.
            ItemSelected(this, new ItemSelectedEventArgs((ListItem)m_Grid.Rows[rowIdx].Cells[m_ItemColumn.Index].Value));
            Close();
        }

        private void onGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // Clicks outside the data rows come with a negative row index and are ignored.
                if (e.RowIndex < 0)
                {
                    return;
                }

                ListItem item = (ListItem)m_Grid.Rows[e.RowIndex].Cells[m_ItemColumn.Index].Value;
                // A glyph column counts only where its glyph is shown. A click on an empty glyph
                // cell falls through to selecting the row.
                if (e.ColumnIndex == m_RemoveColumn.Index && item.GetHistory())
                {
                    ItemRemove(this, new ItemSelectedEventArgs(item));
                }
                else if (e.ColumnIndex == m_AddColumn.Index && item.GetContact() == null)
                {
                    ItemAddToContacts(this, new ItemSelectedEventArgs(item));
                }
                else
                {
                    selectItem(e.RowIndex);
                }
            }
            catch (Exception exc)
            {
                // The error is only logged and the list stays open.
                m_Logger.Error("onGridCellClick() failed.", exc);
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
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            this.m_Grid = new System.Windows.Forms.DataGridView();
            this.m_ItemColumn = new PrintFaxProcessor.DataGridViewContactColumn();
            this.m_RemoveColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.m_AddColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.m_Grid)).BeginInit();
            this.SuspendLayout();
            // 
            // m_Grid
            // 
            this.m_Grid.AllowUserToAddRows = false;
            this.m_Grid.AllowUserToDeleteRows = false;
            this.m_Grid.AllowUserToResizeColumns = false;
            this.m_Grid.AllowUserToResizeRows = false;
            this.m_Grid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.m_Grid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_Grid.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.m_Grid.ColumnHeadersVisible = false;
            this.m_Grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.m_ItemColumn,
            this.m_RemoveColumn,
            this.m_AddColumn});
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.Color.Black;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(229)))), ((int)(((byte)(243)))), ((int)(((byte)(255)))));
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.Color.Black;
            this.m_Grid.DefaultCellStyle = dataGridViewCellStyle1;
            this.m_Grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_Grid.Location = new System.Drawing.Point(0, 0);
            this.m_Grid.MultiSelect = false;
            this.m_Grid.Name = "m_Grid";
            this.m_Grid.ReadOnly = true;
            this.m_Grid.RowHeadersVisible = false;
            this.m_Grid.RowTemplate.Height = 24;
            this.m_Grid.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.m_Grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.m_Grid.Size = new System.Drawing.Size(275, 50);
            this.m_Grid.TabIndex = 0;
            this.m_Grid.TabStop = false;
            this.m_Grid.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.onGridCellClick);
            // 
            // m_ItemColumn
            // 
            this.m_ItemColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.m_ItemColumn.Name = "m_ItemColumn";
            this.m_ItemColumn.ReadOnly = true;
            // 
            // m_RemoveColumn
            // 
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.Gray;
            this.m_RemoveColumn.DefaultCellStyle = dataGridViewCellStyle2;
            this.m_RemoveColumn.Name = "m_RemoveColumn";
            this.m_RemoveColumn.ReadOnly = true;
            this.m_RemoveColumn.Width = 24;
            // 
            // m_AddColumn
            // 
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.ForeColor = System.Drawing.Color.Gray;
            this.m_AddColumn.DefaultCellStyle = dataGridViewCellStyle3;
            this.m_AddColumn.Name = "m_AddColumn";
            this.m_AddColumn.ReadOnly = true;
            this.m_AddColumn.Width = 24;
            // 
            // ContactsPopUpForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(275, 50);
            this.Controls.Add(this.m_Grid);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ContactsPopUpForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.m_Grid)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}

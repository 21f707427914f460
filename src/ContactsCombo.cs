/*
 * A WinForms phone-number box that offers suggestions from an address book and from a list of
 * recently used numbers. Init loads a private font and calls RefreshList, which builds a flat
 * lookup list from contact phones and history and re-binds the text box to a matching contact.
 * Typing runs lookUpString over that list and opens or refreshes an autocomplete popup; the
 * History and Contacts buttons and the Down key open the same popup in other modes. Popup events
 * write the picked number back into the text box, remove history entries or create contacts. Focus
 * decides editing: entering makes the box editable, and leaving commits the last pick and makes it
 * read-only again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using log4net;

namespace PrintFaxProcessor
{
    /// <summary>
    /// The composite control holds a PhoneTextBox and two buttons, and keeps at most one
    /// ContactsPopUpForm open at a time.
    /// </summary>
    public class ContactsCombo : System.Windows.Forms.UserControl
    {
        #region Inner classes

        /// <summary>
        /// One searchable entry, either a number from history alone or one phone of a contact, with
        /// the result of the last search kept on it.
        /// </summary>
        private class LookUpItem
        {
            public string m_Number = null;
            /// <summary>
            /// Lower-cased contact name, so name matching ignores case; it stays null for
            /// history-only entries.
            /// </summary>
            public string m_Name = null;
            public Contact m_Contact = null;
            /// <summary>
            /// True when the number also appears in the history list; the popup uses this to rank
            /// entries.
            /// </summary>
            public bool m_FromHistory = false;

            /// <summary>
            /// Index into m_Contact.Phones, or -1 for history-only entries.
            /// </summary>
            public int m_ContactPhoneIdx = -1;
            /// <summary>
            /// Position of the last search pattern in m_Number, or -1 when it is not found there.
            /// </summary>
            public int m_NumberIdx = -1;
            /// <summary>
            /// Position of the lower-cased pattern in m_Name; it is only searched when the number
            /// did not match, and is -1 otherwise.
            /// </summary>
            public int m_NameIdx = -1;
        }

        #endregion

        #region Fields

        private AppContext m_Context = null;

        private List<Contact> m_Contacts = null;
        private List<string> m_History = null;
        /// <summary>
        /// Rebuilt by RefreshList with history-only numbers first, then one entry per contact
        /// phone.
        /// </summary>
        private List<LookUpItem> m_LookUpList = null;

        /// <summary>
        /// Non-null only while a popup is open; onPopUpClosed sets it back to null, which lets
        /// openPopUp create a new one.
        /// </summary>
        private ContactsPopUpForm m_PopUp = null;

        private PrivateFontCollection m_PrivFntColl = null;
        /// <summary>
        /// Null until Init succeeds; it is handed to every popup that is created.
        /// </summary>
        private Font m_ListFont = null;

        /// <summary>
        /// The last item picked in the popup. Any text change clears it, and OnLeave uses it to
        /// bind the picked contact.
        /// </summary>
        private ContactsPopUpForm.ListItem m_SelectedItem = null;

        private ILog m_Logger = LogManager.GetLogger(typeof(ContactsCombo));

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private PhoneTextBox m_TextBox;
        private System.Windows.Forms.Button m_ContactsButton;
        private System.Windows.Forms.ToolTip m_ToolTip;
        private System.Windows.Forms.Button m_HistoryButton;

        #region Events

        /// <summary>
        /// The empty delegate lets the control raise the event without a null check when nothing is
        /// subscribed.
        /// </summary>
        public event System.EventHandler NumberChanged = delegate { };

        #endregion

        #region Properties

        public Font ListFont { get { return m_ListFont; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Init must still be called before the lists, buttons and popups are usable.
        /// </summary>
        public ContactsCombo()
        {
            InitializeComponent();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Exceptions are logged and swallowed, so a missing font file leaves m_ListFont null and
        /// also skips RefreshList.
        /// </summary>
        public void Init(AppContext context)
        {
            try
            {
                m_Context = context;

                // The font is loaded only on the first call, so calling Init again only swaps the
                // context and reloads the lists.
                if (m_PrivFntColl == null)
                {
                    m_PrivFntColl = new PrivateFontCollection();
                    m_PrivFntColl.AddFontFile(m_Context.GetAppFolder() + "\\fontawesome-webfont.ttf");
                    // Families[0] is the first family in the private collection, which holds only
                    // the file added just above.
                    m_ListFont = new Font(m_PrivFntColl.Families[0], 9.0f, FontStyle.Regular);
                }

                RefreshList();
            }
            catch (Exception exc)
            {
                m_Logger.Error("Init() failed.", exc);
            }
        }

        /// <summary>
        /// Rebuilds m_LookUpList, enables or disables the two buttons, and then tries to bind the
        /// text box to the contact that currently owns its number.
        /// </summary>
        public void RefreshList()
        {
            try
            {
                m_LookUpList = new List<LookUpItem>();
                List<LookUpItem> phoneList = new List<LookUpItem>();

                //-Load Contacts list

                m_ContactsButton.Enabled = false;

                // When no provider exists, m_Contacts is not reassigned here and the Contacts
                // button stays disabled.
                if (m_Context.GetContactsProvider() != null)
                {
                    m_Contacts = m_Context.GetContactsProvider().LoadContacts(true);
                    if ((m_Contacts != null) && (m_Contacts.Count > 0))
                    {
                        m_ContactsButton.Enabled = true;

                        foreach (Contact contact in m_Contacts)
                        {
                            List<Contact.Phone> contactPhones = contact.Phones;
                            for (int phoneIdx = 0; phoneIdx < contactPhones.Count; phoneIdx++)
                            {
                                LookUpItem item = new LookUpItem();
                                item.m_Contact = contact;
                                item.m_ContactPhoneIdx = phoneIdx;
                                item.m_Number = contactPhones[phoneIdx].Number;
                                item.m_Name = contact.Name.ToLower();
                                phoneList.Add(item);
                            }
                        }
                    }
                }

                //-Load History list

                m_History = m_Context.GetLastNumbers();

                // A history number that equals a contact phone exactly only flags that phone
                // entry. Any other number becomes a history-only entry, placed before all contact
                // phones.
                if ((m_History != null) && (m_History.Count > 0))
                {
                    m_HistoryButton.Enabled = true;

                    foreach (string number in m_History)
                    {
                        LookUpItem item = phoneList.Find(it => (it.m_Number == number));
                        if (item == null)
                        {
                            item = new LookUpItem();
                            item.m_Number = number;
                            item.m_FromHistory = true;
                            m_LookUpList.Add(item);
                        }
                        else
                        {
                            item.m_FromHistory = true;
                        }
                    }
                }
                else
                {
                    m_HistoryButton.Enabled = false;
                }

                // Contact phones are appended after the history-only entries, which gives the
                // order the autocomplete list starts from before it is sorted.
                m_LookUpList.AddRange(phoneList);

                //-Select current item

                Contact contactToSelect = m_TextBox.Contact;
                Contact foundContact = null;
                string selectedNumber = null;

                // When m_Contacts is null, selectedNumber stays null and neither branch below
                // changes the text box.
                if (m_Contacts != null)
                {
                    if (contactToSelect != null)
                    {
                        // Takes the number from the bound phone slot, so ContactPhoneIdx must be a
                        // valid index into that contact's Phones.
                        selectedNumber = StringUtils.TrimPhone(contactToSelect.Phones[m_TextBox.ContactPhoneIdx].Number);
                        // Matching by trimmed, lower-cased name plus phone finds the same person
                        // in the freshly loaded list, even though it holds new Contact objects.
                        foundContact = m_Contacts.Find(c =>
                            (c.Name.Trim().ToLower() == contactToSelect.Name.Trim().ToLower() &&
                            c.FindPhone(selectedNumber) != null));
                    }
                    else
                    {
                        selectedNumber = StringUtils.TrimPhone(m_TextBox.Text);
                        // Without a bound contact, the first contact that holds the typed number
                        // is used.
                        foundContact = m_Contacts.Find(c => (c.FindPhone(selectedNumber) != null));
                    }
                }

                if (foundContact != null)
                {
                    Contact.Phone foundPhone = foundContact.FindPhone(selectedNumber);
                    // Converts the found Phone object back into its index so the text box can be
                    // bound by contact and slot.
                    m_TextBox.SetContactPhone(foundContact, foundContact.Phones.IndexOf(foundPhone));
                }
                else if ((contactToSelect != null) && (selectedNumber != null))
                {
                    // The bound contact is gone from the reloaded list, so its number stays in the
                    // box as a plain phone.
                    m_TextBox.SetPhone(selectedNumber);
                }
            }
            catch (Exception exc)
            {
                m_Logger.Error("RefreshList() failed.", exc);
            }
        }

        public Contact GetContact()
        {
            return m_TextBox.Contact;
        }

        /// <summary>
        /// Returns -1 when the box holds a plain number and is not bound to a contact.
        /// </summary>
        public int GetContactPhoneIdx()
        {
            if (m_TextBox.Contact == null)
            {
                return -1;
            }
            else
            {
                return m_TextBox.ContactPhoneIdx;
            }
        }

        public string  GetPhoneNumber()
        {
 	        return m_TextBox.Text;
        }

        /// <summary>
        /// While the control has focus (box editable), only the number is written and no contact is
        /// bound. Binding happens when read-only or through a popup pick. phoneIdx must be valid
        /// for contact.Phones.
        /// </summary>
        public void SetContactPhone(Contact contact, int phoneIdx)
        {
            if (m_TextBox.ReadOnly)
            {
                m_TextBox.SetContactPhone(contact, phoneIdx);
            }
            else
            {
                m_TextBox.SetPhone(contact.Phones[phoneIdx].Number);
            }
        }

        public void SetPhoneNumber(string number)
        {
            m_TextBox.SetPhone(number);
        }
        #endregion

        #region Override methods

        /// <summary>
        /// Lays out right to left: the Contacts button touches the right edge, History sits to its
        /// left, and the text box fills what remains.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            m_ContactsButton.Left = this.Width - m_ContactsButton.Width;
            // The +1 overlaps the two buttons' borders by a pixel. For example, width 275 with
            // 30-pixel buttons gives Contacts.Left 245, History.Left 216 and a text box width of
            // 216.
            m_HistoryButton.Left = m_ContactsButton.Left - m_HistoryButton.Width + 1;
            m_TextBox.Width = m_HistoryButton.Left;
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);

            m_TextBox.ReadOnly = false;
        }

        /// <summary>
        /// Commits the edit: a contact picked from the popup is bound, and anything else is kept as
        /// the plain typed number.
        /// </summary>
        protected override void OnLeave(EventArgs e)
        {
            if (m_SelectedItem != null)
            {
                if (m_SelectedItem.GetContact() != null)
                {
                    m_TextBox.SetContactPhone(m_SelectedItem.GetContact(), m_SelectedItem.GetContactPhoneIdx());
                }
                else
                {
                    m_TextBox.SetPhone(m_TextBox.Text);
                }
            }
            else
            {
                m_TextBox.SetPhone(m_TextBox.Text);
            }

            m_TextBox.ReadOnly = true;

            base.OnLeave(e);
        }

        /// <summary>
        /// Runs before the focused child handles the key. While a popup is open, Up, Down, Return
        /// and Escape drive it and are consumed; with no popup, Down opens the history list.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            try
            {
                if (m.Msg == Win32Defines.WM_KEYDOWN)
                {
                    // Masking with Keys.KeyCode drops modifier bits so the switch compares bare
                    // keys.
                    Keys keyCode = (Keys)(m.WParam.ToInt32() & (int)Keys.KeyCode);

                    if (m_PopUp != null)
                    {
                        switch (keyCode)
                        {
                            case Keys.Up:
                                m_PopUp.MoveLineUp();
                                return true;
                            case Keys.Down:
                                m_PopUp.MoveLineDown();
                                return true;
                            case Keys.Return:
                                m_PopUp.SelectCurrentItem();
                                return true;
                            case Keys.Escape:
                                m_PopUp.Close();
                                return true;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        if (keyCode == Keys.Down)
                        {
                            openPopUp(ContactsPopUpForm.OpenMode.History);
                            return true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                m_Logger.Error("ProcessKeyPreview() failed.", exc);
            }

            // Keys that are not consumed above, and any key after an exception, pass on to normal
            // handling.
            return base.ProcessKeyPreview(ref m);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Stores match positions on every lookup item and returns how many items matched by number
        /// or by name. The number is searched with the pattern as typed, and the name with its
        /// lower-cased form. For example, "12" in "5551234" gives m_NumberIdx 3. An empty pattern
        /// matches every item at position 0.
        /// </summary>
        private int lookUpString(string pattern)
        {
            int matchCount = 0;

            if (m_LookUpList != null)
            {
                foreach (LookUpItem item in m_LookUpList)
                {
                    item.m_NumberIdx = item.m_Number.IndexOf(pattern);
                    if (item.m_NumberIdx == -1 && item.m_Name != null)
                    {
                        item.m_NameIdx = item.m_Name.IndexOf(pattern.ToLower());
                        if (item.m_NameIdx >= 0)
                        {
                            matchCount++;
                        }
                    }
                    else
                    {
                        item.m_NameIdx = -1;
                        if (item.m_NumberIdx >= 0)
                        {
                            matchCount++;
                        }
                    }
                }
            }

            return matchCount;
        }

        #endregion

        #region Event handling

        private void onButtonClick(object sender, EventArgs e)
        {
            try
            {
                // The tags "History" and "Contacts" are set in InitializeComponent; a button with
                // any other tag does nothing.
                string tag = (string)((Button)sender).Tag;

                switch (tag)
                {
                    case "History":
                        openPopUp(ContactsPopUpForm.OpenMode.History);
                        break;
                    case "Contacts":
                        openPopUp(ContactsPopUpForm.OpenMode.Contacts);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exc)
            {
                m_Logger.Error("onButtonClick() failed.", exc);
            }
        }

        private void onTextChanged(object sender, EventArgs e)
        {
            try
            {
                string text = m_TextBox.Text;
                // Runs on every change, including text set from code, such as in
                // onPopUpItemSelected. Any change drops the popup selection, so an edited number
                // is not replaced by the picked one when the control is left.
                int matchCount = text != null ? lookUpString(text) : 0;
                m_SelectedItem = null;

                // Suggestions show only for 1 to 10 matches. Zero, or too many (e.g. an empty box
                // with more than 10 entries), closes the popup.
                if (matchCount > 0 && matchCount <= 10)
                {
                    // An open popup of any mode has its rows replaced with autocomplete results,
                    // while its open mode stays the same.
                    if (m_PopUp == null)
                    {
                        openPopUp(ContactsPopUpForm.OpenMode.Autocomplete);
                    }
                    else
                    {
                        m_PopUp.SetData(buildAutoCompleteList());
                    }
                }
                else
                {
                    if (m_PopUp != null)
                    {
                        m_PopUp.Close();
                    }

                    // With no usable suggestions, the typed text is stored as a plain number and
                    // not bound to a contact.
                    m_TextBox.SetPhone(m_TextBox.Text);
                }

                // Raised on every text change, including changes made from code; handlers receive
                // null event args.
                NumberChanged(this, null);
            }
            catch (Exception exc)
            {
                m_Logger.Error("onTextChanged() failed.", exc);
            }
        }

        /// <summary>
        /// Does nothing while a popup is already open or when the chosen mode has no rows to show.
        /// </summary>
        private void openPopUp(ContactsPopUpForm.OpenMode openMode)
        {
            try
            {
                if (m_PopUp == null)
                {
                    List<ContactsPopUpForm.ListItem> ppItems = buildPopUpList(openMode);
                    if (ppItems != null && ppItems.Count > 0)
                    {
                        m_PopUp = new ContactsPopUpForm(openMode, m_ListFont);
                        // FormClosed must be wired so that m_PopUp returns to null; otherwise no
                        // later popup could be opened.
                        m_PopUp.FormClosed += onPopUpClosed;
                        m_PopUp.ItemSelected += onPopUpItemSelected;
                        m_PopUp.ItemRemove += onPopUpItemRemove;
                        m_PopUp.ItemAddToContacts += onPopUpItemAddToContacts;
                        m_PopUp.Shown += onPopUpShown;
                        m_PopUp.Width = this.Width;
                        // Location is relative to the parent, so the parent converts it to screen
                        // coordinates; the popup then opens directly under the control with the
                        // same width.
                        Point popUpLocation = Parent.PointToScreen(this.Location);
                        popUpLocation.Y += this.Height;
                        m_PopUp.Location = popUpLocation;
                        m_PopUp.SetData(ppItems);
                        m_PopUp.Show();
                    }
                }
            }
            catch (Exception exc)
            {
                m_Logger.Error("openPopUp() failed.", exc);
            }
        }

        private void onPopUpItemAddToContacts(object sender, ContactsPopUpForm.ItemSelectedEventArgs e)
        {
            try
            {
                // The mode is read before closing, because closing runs onPopUpClosed and clears
                // m_PopUp.
                ContactsPopUpForm.OpenMode openMode = m_PopUp.FormOpenMode;

                m_PopUp.Close();

                //-Assume that value from popup is precleaned
                string number = e.SelectedItem.GetPhoneNumber();
                Contact contact = m_Context.GetContactsProvider().CreateContact(number, null);
                if (contact != null)
                {
                    // The lists are reloaded from the provider, which already holds the new
                    // contact, so it is neither missing from the lookup list nor listed twice.
                    RefreshList();

                    // Reopens the same list so the new contact shows up at once.
                    openPopUp(openMode);
                }
            }
            catch (Exception exc)
            {
                m_Logger.Error("onPopUpItemAddToContacts() failed.", exc);
            }
        }

        private void onPopUpItemRemove(object sender, ContactsPopUpForm.ItemSelectedEventArgs e)
        {
            string number;

            try
            {
                number = e.SelectedItem.GetPhoneNumber();

                // The number is dropped from the in-memory history, from matching history-only
                // lookup entries and from the stored list; a contact's phone stays searchable and
                // only loses its history flag. The popup is then rebuilt, or closed if nothing is
                // left.
                m_History.Remove(number);

                if (m_LookUpList != null)
                {
                    // Reference equality on the contact selects the exact phone entry.
                    // History-only entries have a null contact on both sides, so they are flagged
                    // too before the next line removes them.
                    m_LookUpList.FindAll(item => (e.SelectedItem.GetContact() == item.m_Contact && number == item.m_Number)).ForEach(item => item.m_FromHistory = false);
                    m_LookUpList.RemoveAll(item => (item.m_Contact == null && number == item.m_Number));
                }

                m_Context.RemoveLastNumber(number);

                // The popup is still open here, so its mode decides which list is rebuilt.
                List<ContactsPopUpForm.ListItem> items = buildPopUpList(m_PopUp.FormOpenMode);

                if (items != null && items.Count > 0)
                {
                    m_PopUp.SetData(items);
                }
                else
                {
                    m_PopUp.Close();
                }
            }
            catch (Exception exc)
            {
                m_Logger.Error("onPopUpItemRemove() failed.", exc);
            }
        }

        private void onPopUpItemSelected(object sender, ContactsPopUpForm.ItemSelectedEventArgs e)
        {
            // Setting Text fires onTextChanged, which clears m_SelectedItem. The selection is
            // therefore stored after this line, or it would be lost.
            m_TextBox.Text = StringUtils.TrimPhone(e.SelectedItem.GetPhoneNumber());
            m_SelectedItem = e.SelectedItem;
            if (m_SelectedItem.GetContact() != null)
            {
                m_TextBox.SetContactPhone(m_SelectedItem.GetContact(), m_SelectedItem.GetContactPhoneIdx());
            }
            else
            {
                m_TextBox.SetPhone(m_TextBox.Text);
            }

            NumberChanged(this, null);
        }

        private void onPopUpShown(object sender, EventArgs e)
        {
            // Puts the caret at the end and returns focus to the text box, so typing continues
            // while the popup is shown.
            m_TextBox.SelectionStart = m_TextBox.Text.Length;
            m_TextBox.SelectionLength = 0;
            m_TextBox.Focus();
        }

        private void onPopUpClosed(object sender, FormClosedEventArgs e)
        {
            m_PopUp = null;
        }

        #endregion

        #region Popup managing

        /// <summary>
        /// Returns null for a mode not listed here; callers treat null like an empty list.
        /// </summary>
        private List<ContactsPopUpForm.ListItem> buildPopUpList(ContactsPopUpForm.OpenMode openMode)
        {
            List<ContactsPopUpForm.ListItem> items = null;

            switch (openMode)
            {
                case ContactsPopUpForm.OpenMode.Contacts:
                    items = buildContactsList();
                    break;
                case ContactsPopUpForm.OpenMode.History:
                    items = buildHistoryList();
                    break;
                case ContactsPopUpForm.OpenMode.Autocomplete:
                    items = buildAutoCompleteList();
                    break;
            }

            return items;
        }

        private List<ContactsPopUpForm.ListItem> buildContactsList()
        {
            List<ContactsPopUpForm.ListItem> ppItems = new List<ContactsPopUpForm.ListItem>();

            if (m_Contacts != null)
            {
                foreach (Contact contact in m_Contacts)
                {
                    List<Contact.Phone> phones = contact.Phones;
                    if (phones != null && phones.Count > 0)
                    {
                        for (int idx = 0; idx < phones.Count; idx++)
                        {
                            ppItems.Add(new ContactsPopUpForm.ListItem(contact, idx, false));
                        }
                    }
                }
            }

            return ppItems;
        }

        /// <summary>
        /// Keeps history order and shows each number under the first contact holding it, or as a
        /// plain number when none does.
        /// </summary>
        private List<ContactsPopUpForm.ListItem> buildHistoryList()
        {
            List<ContactsPopUpForm.ListItem> ppItems = new List<ContactsPopUpForm.ListItem>();

            if (m_History != null)
            {
                foreach (string number in m_History)
                {
                    Contact foundContact = (m_Contacts == null) ? null :
                        m_Contacts.Find(c => (c.FindPhone(number) != null));

                    if (foundContact != null)
                    {
                        Contact.Phone foundPhone = foundContact.FindPhone(number);
                        ppItems.Add(new ContactsPopUpForm.ListItem(foundContact, foundContact.Phones.IndexOf(foundPhone), true));
                    }
                    else
                    {
                        ppItems.Add(new ContactsPopUpForm.ListItem(number, true));
                    }
                }
            }

            return ppItems;
        }

        /// <summary>
        /// Uses the match positions left by the last lookUpString call, so it must run after that
        /// call for the current text.
        /// </summary>
        private List<ContactsPopUpForm.ListItem> buildAutoCompleteList()
        {
            List<ContactsPopUpForm.ListItem> autoCompleteItems = new List<ContactsPopUpForm.ListItem>();

            foreach (LookUpItem lItem in m_LookUpList)
            {
                if (lItem.m_NumberIdx >= 0 || lItem.m_NameIdx >= 0)
                {
                    ContactsPopUpForm.ListItem ppItem =  
                        (lItem.m_Contact != null) ? 
                        new ContactsPopUpForm.ListItem(lItem.m_Contact, lItem.m_ContactPhoneIdx, lItem.m_FromHistory) :
                        new ContactsPopUpForm.ListItem(lItem.m_Number, true);
                    // Hands the popup the number and name match positions and the length of the
                    // typed text.
                    ppItem.SetLookUpResult(lItem.m_NumberIdx, lItem.m_NameIdx, m_TextBox.Text.Length);
                    autoCompleteItems.Add(ppItem);
                }
            }

            // Sorts history entries before all others; List.Sort is not stable, so the order
            // inside each group can change.
            autoCompleteItems.Sort(
                delegate(ContactsPopUpForm.ListItem i1, ContactsPopUpForm.ListItem i2)
                {
                    return i2.GetHistory().CompareTo(i1.GetHistory());
                }
            );

            return autoCompleteItems;
        }

        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContactsCombo));
            this.m_ContactsButton = new System.Windows.Forms.Button();
            this.m_ToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.m_HistoryButton = new System.Windows.Forms.Button();
            this.m_TextBox = new PrintFaxProcessor.PhoneTextBox();
            this.SuspendLayout();
            // 
            // m_ContactsButton
            // 
            this.m_ContactsButton.BackColor = System.Drawing.SystemColors.Control;
            this.m_ContactsButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.AppWorkspace;
            this.m_ContactsButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.WhiteSmoke;
            this.m_ContactsButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.WhiteSmoke;
            this.m_ContactsButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_ContactsButton.Image = ((System.Drawing.Image)(resources.GetObject("m_ContactsButton.Image")));
            this.m_ContactsButton.Location = new System.Drawing.Point(241, -1);
            this.m_ContactsButton.Name = "m_ContactsButton";
            this.m_ContactsButton.Size = new System.Drawing.Size(30, 27);
            this.m_ContactsButton.TabIndex = 0;
            this.m_ContactsButton.TabStop = false;
            this.m_ContactsButton.Tag = "Contacts";
            this.m_ToolTip.SetToolTip(this.m_ContactsButton, "Contacts");
            this.m_ContactsButton.UseVisualStyleBackColor = false;
            this.m_ContactsButton.Click += new System.EventHandler(this.onButtonClick);
            // 
            // m_HistoryButton
            // 
            this.m_HistoryButton.BackColor = System.Drawing.SystemColors.Control;
            this.m_HistoryButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.AppWorkspace;
            this.m_HistoryButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.WhiteSmoke;
            this.m_HistoryButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.WhiteSmoke;
            this.m_HistoryButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_HistoryButton.Image = ((System.Drawing.Image)(resources.GetObject("m_HistoryButton.Image")));
            this.m_HistoryButton.Location = new System.Drawing.Point(215, -1);
            this.m_HistoryButton.Name = "m_HistoryButton";
            this.m_HistoryButton.Size = new System.Drawing.Size(30, 27);
            this.m_HistoryButton.TabIndex = 0;
            this.m_HistoryButton.TabStop = false;
            this.m_HistoryButton.Tag = "History";
            this.m_ToolTip.SetToolTip(this.m_HistoryButton, "History");
            this.m_HistoryButton.UseVisualStyleBackColor = false;
            this.m_HistoryButton.Click += new System.EventHandler(this.onButtonClick);
            // 
            // m_TextBox
            // 
            this.m_TextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.m_TextBox.Location = new System.Drawing.Point(0, 2);
            this.m_TextBox.Name = "m_TextBox";
            this.m_TextBox.Size = new System.Drawing.Size(213, 20);
            this.m_TextBox.TabIndex = 0;
            this.m_TextBox.TextChanged += new System.EventHandler(this.onTextChanged);
            // 
            // ContactsCombo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.m_ContactsButton);
            this.Controls.Add(this.m_HistoryButton);
            this.Controls.Add(this.m_TextBox);
            this.Name = "ContactsCombo";
            this.Size = new System.Drawing.Size(275, 26);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}

/*
 * Tests the number box of SendFaxExtForm. Typing into its PhoneTextBox opens a ContactsPopUpForm
 * listing matching contacts and recent numbers, keys and cell clicks act on that list, and a pick
 * binds a contact's phone to the ContactsCombo. The constructor seeds two contacts as XML and two
 * recent numbers, then shows the form with the focus in the box. Key presses go through
 * Control.ProcessKeyMessage and cell clicks through DataGridView.OnCellClick, both by reflection,
 * and Application.DoEvents lets the pop-up open or close before it is looked up. Dispose closes
 * every open form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// The number box of the send window, with the internal contacts book and recent numbers.
    /// </summary>
    public class NumberEntryTests : IDisposable
    {
        private readonly TestInstall m_Install = new TestInstall();
        private readonly SendFaxExtForm m_Form;
        private readonly ContactsCombo m_Combo;
        private readonly PhoneTextBox m_Box;

        public NumberEntryTests()
        {
            // The second contact holds one formatted phone and one phone that is also among the
            // recent numbers stored below.
            File.WriteAllText(m_Install.Folder("data/contacts.xml"),
                "<Contacts><item contact_entryid='a' contact_name='Alice Smith'><phones><item number='5551112222' type='5'/></phones></item>" +
                "<item contact_entryid='b' contact_name='Bob Jones'><phones><item number='(555) 333-4444' type='0'/><item number='5557778888' type='5'/></phones></item></Contacts>");
            m_Install.Context.SetLastNumber("5557778888");
            // Stored in this order, the later number comes first among the recent ones.
            m_Install.Context.SetLastNumber("5559990000");
            Assert.True(m_Install.Context.CheckContactsProvider());

            m_Form = new SendFaxExtForm(m_Install.Context, m_Install.WritePostScript());
            m_Form.Show();
            m_Combo = Ui.Find<ContactsCombo>(m_Form, "m_ContactsCombo");
            m_Box = Ui.Find<PhoneTextBox>(m_Form, "m_TextBox");
            m_Box.Focus();
            Application.DoEvents();
        }

        public void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Close();
            }
            m_Form.Dispose();
        }

        private ContactsPopUpForm popUp()
        {
            Application.DoEvents();
            // Null when no pop-up is open; SingleOrDefault throws if there are two.
            return Application.OpenForms.OfType<ContactsPopUpForm>().SingleOrDefault();
        }

        private List<ContactsPopUpForm.ListItem> popUpItems()
        {
            return Ui.Find<DataGridView>(popUp(), "m_Grid").Rows.Cast<DataGridViewRow>().Select(r => (ContactsPopUpForm.ListItem)r.Cells[0].Value).ToList();
        }

        private void pressKey(Keys key)
        {
            // The key code is carried as wParam, and ProcessKeyMessage is non-public, so it is
            // invoked by reflection to reach the box's key handling without a real keyboard.
            object[] args = { Message.Create(m_Box.Handle, Win32Defines.WM_KEYDOWN, (IntPtr)key, IntPtr.Zero) };
            typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_Box, args);
            Application.DoEvents();
        }

        private void clickCell(int column, int row)
        {
            MethodInfo onCellClick = typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance);
            onCellClick.Invoke(Ui.Find<DataGridView>(popUp(), "m_Grid"), new object[] { new DataGridViewCellEventArgs(column, row) });
        }

        [Fact]
        public void TypedNamePickedFromTheListBindsTheContactsNumber()
        {
            m_Box.Text = "jo";
            // The text matches one contact's name, so both of its phones are listed.
            Assert.Equal(2, popUpItems().Count);

            pressKey(Keys.Down);
            pressKey(Keys.Return);

            Assert.Null(popUp());
            // The recent number leads the list, so Down moves to Bob's other phone.
            Assert.Equal("5553334444", m_Combo.GetPhoneNumber());
            Assert.Equal("Bob Jones", m_Combo.GetContact().Name);
            // Index 0 is the contact's formatted phone, which the combo returns as plain digits.
            Assert.Equal(0, m_Combo.GetContactPhoneIdx());
            Assert.True(Ui.Find<SendButton>(m_Form, "m_SendButton").Enabled);

            // A number edited after the pick, while it still matches, is kept when the box is left.
            m_Box.Text = "555777888";
            // Moving the focus out of the box triggers its leave handling; the edited number is no
            // longer the contact's phone, so the contact is cleared.
            Ui.Find<Button>(m_Form, "m_CancelButton").Focus();
            Application.DoEvents();
            Assert.Equal("555777888", m_Combo.GetPhoneNumber());
            Assert.Null(m_Combo.GetContact());
        }

        [Fact]
        public void NumbersMatchAsTypedAndNamesCaseBlindWithRecentOnesFirst()
        {
            m_Box.Text = "333";
            ContactsPopUpForm.ListItem item = popUpItems().Single();
            Assert.Equal("(555) 333-4444", item.GetPhoneNumber());
            // The match starts at index 6 of the formatted number, counting the parenthesis and
            // the space; -1 means the name did not match.
            Assert.Equal(6, item.GetNumberIdx());
            Assert.Equal(-1, item.GetNameIdx());

            m_Box.Text = "SMI";
            item = popUpItems().Single();
            Assert.Equal("Alice Smith", item.GetContact().Name);
            // The upper-case pattern matches the surname at index 6, and the pattern length is 3.
            Assert.Equal(6, item.GetNameIdx());
            Assert.Equal(3, item.GetPatternLen());

            m_Box.Text = "555";
            List<ContactsPopUpForm.ListItem> items = popUpItems();
            // Four items rather than five: the recent number that is also a contact's phone is
            // listed once, among the two history items at the top.
            Assert.Equal(4, items.Count);
            Assert.Equal(new[] { true, true, false, false }, items.Select(i => i.GetHistory()));
            Assert.Contains(items.Take(2), i => i.GetContact() == null && i.GetPhoneNumber() == "5559990000");
        }

        /// <summary>
        /// The dark pixels of each row's first cell: bold digits differ from regular ones.
        /// </summary>
        private List<string> drawnRows()
        {
            DataGridView grid = Ui.Find<DataGridView>(popUp(), "m_Grid");
            using (Bitmap bitmap = new Bitmap(grid.Width, grid.Height))
            {
                // Unselected, so that both rows are drawn on the same background.
                grid.ClearSelection();
                // The grid's own painting is used, so the bitmap shows the match styling as it
                // appears on screen.
                grid.DrawToBitmap(bitmap, new Rectangle(Point.Empty, grid.Size));
                return grid.Rows.Cast<DataGridViewRow>().Select(row =>
                {
                    Rectangle cell = grid.GetCellDisplayRectangle(0, row.Index, false);
                    // Each cell becomes a string of '#' for dark and '.' for light pixels, row by
                    // row, so equal strings mean identical drawing.
                    return string.Concat(Enumerable.Range(0, cell.Width * cell.Height).Select(i =>
                        bitmap.GetPixel(cell.X + i % cell.Width, cell.Y + i / cell.Width).GetBrightness() < 0.5f ? '#' : '.'));
                }).ToList();
            }
        }

        [Fact]
        public void MatchIsBoldOnTheSameDigitsWithOrWithoutTheLeadingOne()
        {
            File.WriteAllText(m_Install.Folder("data/contacts.xml"),
                "<Contacts><item contact_entryid='a' contact_name='Ann Lee'><phones><item number='15557251000' type='5'/></phones></item>" +
                "<item contact_entryid='b' contact_name='Ann Lee'><phones><item number='5557251000' type='5'/></phones></item></Contacts>");
            m_Install.Context.SetLastNumber("18885123999");
            m_Install.Context.SetLastNumber("8885123999");
            // Makes the combo pick up the rewritten contacts file and the two new recent numbers.
            m_Combo.RefreshList();

            // Recent numbers, matched on the last digit of the area code.
            m_Box.Text = "851";
            List<string> rows = drawnRows();
            Assert.Equal(2, rows.Count);
            // Identical drawings mean both rows show the same text with the match in the same
            // place, although one stored number has an extra leading 1.
            Assert.Equal(rows[0], rows[1]);

            // Contacts, matched on the last digit of the exchange.
            m_Box.Text = "510";
            rows = drawnRows();
            Assert.Equal(2, rows.Count);
            Assert.Equal(rows[0], rows[1]);
        }

        [Fact]
        public void ListShowsOnlyForOneToTenMatches()
        {
            m_Box.Text = "xyz";
            Assert.Null(popUp());

            for (int i = 0; i < 8; i++)
            {
                // Each of these eight numbers contains 6; together with the four entries already
                // listed, this gives twelve.
                m_Install.Context.SetLastNumber("666000000" + i);
            }
            m_Combo.RefreshList();
            m_Box.Text = "6";
            // None of the four earlier entries contains 6, so exactly the eight new numbers are
            // listed, within the limit of ten.
            Assert.Equal(8, popUpItems().Count);

            // An empty box matches all twelve entries: too many to list.
            m_Box.Text = "";
            Assert.Null(popUp());
        }

        [Fact]
        public void RemovedRecentNumberLeavesTheListAndTheSettings()
        {
            // Down with nothing typed opens the list of recent numbers, latest first.
            pressKey(Keys.Down);
            List<ContactsPopUpForm.ListItem> items = popUpItems();
            Assert.Equal(new[] { "5559990000", "5557778888" }, items.Select(i => i.GetPhoneNumber()));

            // Clicking column 1 of the first recent row removes that number from both the list and
            // the stored recent numbers.
            clickCell(1, 0);

            Assert.Equal(new[] { "5557778888" }, popUpItems().Select(i => i.GetPhoneNumber()));
            Assert.Equal(new[] { "5557778888" }, m_Install.Context.GetLastNumbers());
        }

        [Fact]
        public void RecentNumberAddedToContactsIsListedOnce()
        {
            pressKey(Keys.Down);
            Ui.OnNextWindow("ContactForm", form =>
            {
                Ui.Find<TextBox>(form, "m_NameTextBox").Text = "Dan Brown";
                Ui.Find<Button>(form, "m_OkButton").PerformClick();
            });
            // Clicking column 2 of the recent row opens ContactForm, which the callback above
            // answers, and the number becomes the new contact's phone.
            clickCell(2, 0);

            // The number is now shown with its contact instead of as a bare recent number.
            Assert.Equal("Dan Brown", popUpItems()[0].GetContact().Name);
            popUp().Close();
            // The contacts button lists every contact phone in book order, with the new contact
            // last.
            Ui.Find<Button>(m_Combo, "m_ContactsButton").PerformClick();
            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Bob Jones", "Dan Brown" }, popUpItems().Select(i => i.GetContact().Name));
        }
    }
}

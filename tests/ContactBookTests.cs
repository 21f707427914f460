/*
 * Tests the internal contacts provider of a fresh test install, answering the ContactForm dialog
 * through Ui.OnNextWindow callbacks that are registered before the call that opens it. Seed
 * contacts are written to the shared data/contacts.xml and loaded. Changes are saved to a per-user
 * file named after the Windows account, which the tests read back to check names, numbers and type
 * names. The tests cover creating, editing, cancelling, deleting and importing contacts, including
 * how phone types are reduced and how an import merges with existing entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// The internal contacts book, with ContactForm answered as a user would.
    /// </summary>
    public class ContactBookTests
    {
        private readonly TestInstall m_Install = new TestInstall(false);
        private readonly IContactsProvider m_Book;
        private readonly string m_UserFile;

        public ContactBookTests()
        {
            // CheckContactsProvider has to succeed before GetContactsProvider is used, and the
            // type check makes sure the internal book is the one under test.
            Assert.True(m_Install.Context.CheckContactsProvider());
            m_Book = m_Install.Context.GetContactsProvider();
            Assert.IsType<InternalContactsProvider>(m_Book);
            m_UserFile = m_Install.Folder("data/contacts_" + WindowsIdentity.GetCurrent().Name.Replace('\\', '_') + ".xml");
        }

        private static void answerContactForm(string name, string button)
        {
            // The callback runs when the next ContactForm opens, so it has to be registered before
            // the call that shows the form.
            Ui.OnNextWindow("ContactForm", form =>
            {
                Ui.Find<TextBox>(form, "m_NameTextBox").Text = name;
                Ui.Find<Button>(form, button).PerformClick();
            });
        }

        private List<Contact> savedContacts()
        {
            return XmlUtils.DeserializeList<Contact>(m_UserFile);
        }

        private static Contact contact(string name, params Contact.Phone[] phones)
        {
            // The name is also used as the entry id, so seeded contacts can be opened by their
            // names.
            return new Contact() { EntryId = name, Name = name, Phones = phones.ToList() };
        }

        [Fact]
        public void NewContactIsNamedAndSavedToTheUsersFile()
        {
            string shownName = null;
            Ui.OnNextWindow("ContactForm", form =>
            {
                TextBox nameBox = Ui.Find<TextBox>(form, "m_NameTextBox");
                shownName = nameBox.Text;
                nameBox.Text = "Carol White";
                Ui.Find<Button>(form, "m_OkButton").PerformClick();
            });

            Contact created = m_Book.CreateContact("5551234567", null);

            // The form opens with a default name already filled in, which the callback replaces
            // before pressing OK.
            Assert.Equal("New contact", shownName);
            Assert.Equal("Carol White", created.Name);
            Contact saved = savedContacts().Single();
            Assert.Equal(created.EntryId, saved.EntryId);
            Assert.Equal("Carol White", saved.Name);
            Assert.Equal("5551234567", saved.Phones.Single().Number);
            // A number given to CreateContact is stored as a single fax phone.
            Assert.Equal(Contact.Phone.PhoneType.Fax, saved.Phones.Single().Type);
            Assert.True(m_Book.ContactExists(created.EntryId));
        }

        [Fact]
        public void OpenedContactIsEditedCancelledOrDeleted()
        {
            // Writing the shared file and calling LoadContacts gives a known book of two contacts;
            // the first has one home phone and the second has none.
            XmlUtils.SerializeList(new List<Contact> { contact("Ann", new Contact.Phone("5551112222", Contact.Phone.PhoneType.Home)), contact("Bob") }, "Contacts", m_Install.Folder("data/contacts.xml"));
            m_Book.LoadContacts();

            // A blank name is refused with a message; the form stays open for the name.
            string[] message = null;
            Ui.OnNextWindow("ContactForm", form =>
            {
                Ui.Find<TextBox>(form, "m_NameTextBox").Text = "  ";
                // The message box answer is set up before the first OK, so the blank-name message
                // is dismissed and its text captured.
                message = Ui.AnswerMessageBox("OK");
                Ui.Find<Button>(form, "m_OkButton").PerformClick();
                Ui.Find<TextBox>(form, "m_NameTextBox").Text = "Ann Lee";
                Ui.Find<Button>(form, "m_OkButton").PerformClick();
            });
            Assert.Equal("Ann Lee", m_Book.OpenContact("Ann").Name);
            Assert.Contains("name", message[0]);

            answerContactForm("Nobody", "m_CancelButton");
            // Cancelling the form makes OpenContact return null, and the edit made before it stays
            // saved.
            Assert.Null(m_Book.OpenContact("Ann"));

            m_Book.AddPhoneToContact("Ann", "5553334444", Contact.Phone.PhoneType.Mobile);
            Ui.OnNextWindow("ContactForm", form =>
            {
                // The delete confirmation is answered Yes, so the contact is removed.
                Ui.AnswerMessageBox("Yes");
                Ui.Find<Button>(form, "m_DeleteButton").PerformClick();
            });
            // The delete callback fires inside this OpenContact call; the returned contact still
            // has its name, but it no longer exists in the book.
            Assert.Equal("Bob", m_Book.OpenContact("Bob").Name);

            Contact saved = savedContacts().Single();
            Assert.Equal("Ann Lee", saved.Name);
            Assert.Equal(new[] { "5551112222", "5553334444" }, saved.Phones.Select(p => p.Number));
            // TypeName gives the type as a lower-case word, and the added mobile phone follows the
            // original one.
            Assert.Equal(new[] { "home", "mobile" }, saved.Phones.Select(p => p.TypeName));
            Assert.False(m_Book.ContactExists("Bob"));
        }

        [Fact]
        public void ImportIntoAnEmptyBookTakesAllWithReducedTypes()
        {
            int imported, updated, failed;
            List<Contact> import = new List<Contact> { contact("Ann", new Contact.Phone("5551112222", Contact.Phone.PhoneType.HomeFax), new Contact.Phone("5551113333", Contact.Phone.PhoneType.Car)), contact("Ann") };

            Assert.True(m_Book.ImportContacts(import, out imported, out updated, out failed));

            // In an empty book both entries are imported, even though they share a name.
            Assert.Equal(new[] { 2, 0, 0 }, new[] { imported, updated, failed });
            List<Contact> saved = savedContacts();
            Assert.Equal(new[] { "Ann", "Ann" }, saved.Select(c => c.Name));
            // Imported contacts get new entry ids instead of keeping the given ones.
            Assert.NotEqual("Ann", saved[0].EntryId);
            // Home fax is reduced to fax and car to other in the saved copy.
            Assert.Equal(new[] { "fax", "other" }, saved[0].Phones.Select(p => p.TypeName));
            // The reduction is made on copies, so the caller's list keeps its original types.
            Assert.Equal(Contact.Phone.PhoneType.HomeFax, import[0].Phones[0].Type);
        }

        [Fact]
        public void ImportMergesByNameAndNumber()
        {
            XmlUtils.SerializeList(new List<Contact> { contact("Ann Lee", new Contact.Phone("(555) 111-2222", Contact.Phone.PhoneType.Home)), contact("Bob") }, "Contacts", m_Install.Folder("data/contacts.xml"));
            m_Book.LoadContacts();
            int imported, updated, failed;

            // An import that adds nothing returns false and writes no user file: names match
            // ignoring case and surrounding spaces, and numbers match ignoring formatting, even
            // when the phone type differs.
            Assert.False(m_Book.ImportContacts(new List<Contact> { contact(" ann LEE ", new Contact.Phone("5551112222", Contact.Phone.PhoneType.Business)), contact("BOB") }, out imported, out updated, out failed));
            Assert.False(File.Exists(m_UserFile));

            Assert.True(m_Book.ImportContacts(new List<Contact> {
                contact("ANN LEE", new Contact.Phone("555.111.2222", Contact.Phone.PhoneType.Home), new Contact.Phone("5554445555", Contact.Phone.PhoneType.Business2), new Contact.Phone("5556667777", Contact.Phone.PhoneType.Mobile)),
                contact("bob", new Contact.Phone("5558889999", Contact.Phone.PhoneType.PrimaryFax)),
                contact("Cid", new Contact.Phone("5550001111", Contact.Phone.PhoneType.Home2)) }, out imported, out updated, out failed));

            // One contact is new and two are updated: the first gains two phones, the second gains
            // one, and the number already stored in another format is not added again.
            Assert.Equal(new[] { 1, 2, 0 }, new[] { imported, updated, failed });
            List<Contact> saved = savedContacts();
            Assert.Equal(new[] { "Ann Lee", "Bob", "Cid" }, saved.Select(c => c.Name));
            // Existing names keep their stored case, and business2 is reduced to business.
            Assert.Equal(new[] { "home", "business", "mobile" }, saved[0].Phones.Select(p => p.TypeName));
            // Primary fax is reduced to fax, and home2 to home.
            Assert.Equal("fax", saved[1].Phones.Single().TypeName);
            Assert.Equal("home", saved[2].Phones.Single().TypeName);
        }
    }
}

/*
 * Tests the Outlook contacts provider, with the MapiUtils.exe helper copied into the application
 * folder and its contacts seeded as XML. Each test builds a fresh TestInstall, writes contacts
 * with storeContacts, and obtains the provider through checkedProvider, which first asserts that
 * the context accepts the provider. The tests cover choosing and saving the Outlook provider,
 * merging imported phones into an existing contact, falling back to internal contacts when the
 * helper is gone, and the helper's failures surfacing as InternalApplicationError.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    /// <summary>
    /// Outlook's contacts through the MapiUtils.exe stand-in in the application folder.
    /// </summary>
    public class OutlookContactsTests
    {
        /// <summary>
        /// Built without the Ghostscript executable but with MapiUtils.exe, so the context can find
        /// and choose the Outlook provider.
        /// </summary>
        private readonly TestInstall m_Install = new TestInstall(false, true);

        private static Contact.Phone phone(string number, Contact.Phone.PhoneType type)
        {
            return new Contact.Phone(number, type);
        }

        private void storeContacts(params Contact[] contacts)
        {
            // Writes the contacts under root element items into app/OutlookContacts.xml, and the
            // tests then expect LoadContacts to return exactly these entries; with no arguments it
            // writes an empty list.
            XmlUtils.SerializeList(contacts.ToList(), "items", m_Install.Folder("app/OutlookContacts.xml"));
        }

        private IContactsProvider checkedProvider()
        {
            // CheckContactsProvider must succeed before GetContactsProvider is used, so every test
            // fails here first if the context refuses the provider.
            Assert.True(m_Install.Context.CheckContactsProvider());
            return m_Install.Context.GetContactsProvider();
        }

        [Fact]
        public void OutlookIsChosenSavedAndItsContactsLoaded()
        {
            storeContacts(new Contact() { EntryId = "e1", Name = "Ann", Phones = new List<Contact.Phone> { phone("5551112222", Contact.Phone.PhoneType.Fax) } });

            IContactsProvider provider = checkedProvider();

            Assert.IsType<OutlookContactsProvider>(provider);
            Assert.True(m_Install.Context.IsOutlookAvailable());
            Assert.Equal(AppContext.ContactsProviderType.Outlook, m_Install.Context.GetMainContactsProviderType());
            Contact ann = provider.LoadContacts().Single();
            Assert.Equal("e1", ann.EntryId);
            Assert.Equal("5551112222", ann.Phones.Single().Number);

            Contact created = provider.CreateContact("(555) 333-4444", "Bob");
            // A newly checked provider lists Ann and then Bob, which shows the created contact was
            // stored and not only held in memory.
            Assert.Equal(new[] { "Ann", "Bob" }, checkedProvider().LoadContacts().Select(c => c.Name));
            Assert.Equal("5553334444", provider.OpenContact(created.EntryId).Phones.Single().Number);
        }

        [Fact]
        public void ImportedPhonesMoveToFreeSlotsOfTheirType()
        {
            storeContacts(new Contact() { EntryId = "e1", Name = "Ann", Phones = new List<Contact.Phone> {
                phone("1", Contact.Phone.PhoneType.Business), phone("2", Contact.Phone.PhoneType.Home), phone("3", Contact.Phone.PhoneType.Fax), phone("4", Contact.Phone.PhoneType.Mobile) } });
            Contact import = new Contact() { Name = " ANN ", Phones = new List<Contact.Phone> {
                phone("5", Contact.Phone.PhoneType.Business), phone("6", Contact.Phone.PhoneType.Business), phone("7", Contact.Phone.PhoneType.Business),
                phone("8", Contact.Phone.PhoneType.Home), phone("9", Contact.Phone.PhoneType.Home),
                phone("10", Contact.Phone.PhoneType.Fax), phone("11", Contact.Phone.PhoneType.Fax), phone("12", Contact.Phone.PhoneType.Fax),
                phone("13", Contact.Phone.PhoneType.Mobile), phone("2", Contact.Phone.PhoneType.Car) } };
            int imported, updated, failed;

            // The import name " ANN " matches the stored "Ann" despite its spaces and case, so the
            // contact is updated rather than added.
            Assert.True(checkedProvider().ImportContacts(new List<Contact> { import }, out imported, out updated, out failed));

            // The counts are 0 imported and 1 updated, and 3 failed for the numbers 9, 12 and 13,
            // which find no free slot of their type.
            Assert.Equal(new[] { 0, 1, 3 }, new[] { imported, updated, failed });
            Contact ann = checkedProvider().LoadContacts().Single();
            Assert.Equal("e1", ann.EntryId);
            // The Business numbers 5, 6 and 7 all find a slot, Home gets only 8, and Fax gets 10
            // and 11. The Car entry repeats the number 2, which already exists, so it is not added
            // a second time and is not counted as a failure.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "10", "11" }, ann.Phones.Select(p => p.Number));
            // These are the slot names that the four existing phones leave free; the moved numbers
            // appear in this order after the first four.
            Assert.Equal(new[] { "business 2", "primary", "company main", "home 2", "primary fax", "home fax" }, ann.Phones.Skip(4).Select(p => p.TypeName));
        }

        [Fact]
        public void SavedOutlookChoiceWithoutTheHelperFallsBackToInternalOnYes()
        {
            // Without the helper, the saved Outlook choice cannot be honoured.
            File.Delete(m_Install.Folder("app/MapiUtils.exe"));
            m_Install.Context.SetMainContactsProviderType(AppContext.ContactsProviderType.Outlook);
            // The answer is armed before the check because the question is a modal message box
            // that would otherwise block the test thread.
            string[] question = Ui.AnswerMessageBox("Yes");

            Assert.IsType<InternalContactsProvider>(checkedProvider());
            Assert.Contains("internal contacts", question[0]);
            Assert.Equal(AppContext.ContactsProviderType.Internal, m_Install.Context.GetMainContactsProviderType());
        }

        [Fact]
        public void HelperFailureRaisesAnInternalError()
        {
            storeContacts();

            // With an empty contacts file, the entry id "missing" matches nothing, and the failure
            // must arrive as InternalApplicationError.
            Assert.Throws<InternalApplicationError>(() => checkedProvider().AddPhoneToContact("missing", "5551112222", Contact.Phone.PhoneType.Fax));
        }
    }
}

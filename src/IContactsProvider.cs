/*
 * Declares contact-store operations: an availability check, loading, lookup, opening and creating
 * contacts by entry id or phone, adding phones, resolving contacts in files or lists, and a bulk
 * import that reports imported, updated and failed-phone counts.
 */
using System.Collections.Generic;

namespace PrintFaxProcessor
{
    public interface IContactsProvider
    {
        bool IsAvailable();
        List<Contact> LoadContacts(bool withPhones = true);
        bool ContactExists(string entryId);
        Contact OpenContact(string entryId);
        Contact CreateContact(string phone, string name);

        void OpenJournalEntry(string entryId);
        void AddPhoneToContact(string entryId, string phone, Contact.Phone.PhoneType type);

        void ResolveContactsInFile(string fileName);

        List<T> ResolveContacts<T>(List<T> list) where T : IXmlSerializable,new();

        List<Contact> GetContacts();

        bool ImportContacts(List<Contact> contacts,out int importedContactsCount,out int updatedContactsCount,out int failedPhonesCount);
    }
}

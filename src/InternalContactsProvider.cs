/*
 * Keeps an address book as an in-memory list of Contact, read from and written to an XML file in
 * the application data folder that is named after the current Windows user. LoadContacts fills
 * that shared list. The lookup, edit, add-phone and import methods work on it, and CreateContact
 * starts an empty list when none is loaded. Dialog edits, creation and imports that change the
 * list rewrite the whole per-user file with XmlUtils.SerializeList. Journal and resolve operations
 * throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using log4net;

namespace PrintFaxProcessor
{
    public class InternalContactsProvider : IContactsProvider
    {
        private AppContext m_Context;
        /// <summary>
        /// Null until LoadContacts finds a file, or until CreateContact or ImportContacts builds a
        /// list. Each LoadContacts call resets it first.
        /// </summary>
        private List<Contact> m_Contacts = null;

        private ILog m_Logger = LogManager.GetLogger(typeof(InternalContactsProvider));

        public InternalContactsProvider(AppContext context)
        {
            m_Context = context;
        }

        public bool IsAvailable()
        {
            // always available
            return true;
        }

        public List<Contact> LoadContacts(bool withPhones = true)
        {
            try
            {
                // Clearing first means a missing file or a failed read leaves null, not the list
                // from an earlier load.
                m_Contacts = null;

                string curUserName = WindowsIdentity.GetCurrent().Name.Replace('\\', '_');
                string fileName = m_Context.GetDataFolder() + @"\contacts_" + curUserName + ".xml";
                // Falls back to the shared contacts.xml when the user has no file of their own.
                // Every save goes to the per-user file, so the shared file is only ever read.
                if (!File.Exists(fileName))
                {
                    fileName = m_Context.GetDataFolder() + @"\contacts.xml";
                }

                if (File.Exists(fileName))
                {
                    m_Contacts = XmlUtils.DeserializeList<Contact>(fileName);
                }

                // Null when neither file exists.
                return m_Contacts;
            }
            catch (Exception ex)
            {
                m_Logger.Error("LoadContacts() failed.", ex);
                return null;
            }
        }
        
        public bool ContactExists(string entryId)
        {
            // Before any successful load, every id is reported absent.
            if (m_Contacts == null)
            {
                return false;
            }

            return m_Contacts.Find(c => { return c.Id == entryId; }) != null;
        }

        public Contact OpenContact(string entryId)
        {
            try
            {
                // If nothing is loaded, Find on the null list throws, and the catch below returns
                // null.
                Contact contact = m_Contacts.Find(c => { return c.Id == entryId; });
                if (contact != null)
                {
                    ContactForm form = new ContactForm(m_Context, contact);
                    // Cancelling returns null and leaves both the list and the file untouched.
                    if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        contact = null;
                    }
                    else
                    {
                        if (form.Deleted)
                        {
                            // The removed object is still the value returned to the caller.
                            m_Contacts.Remove(contact);
                        }

                        string curUserName = WindowsIdentity.GetCurrent().Name.Replace('\\', '_');
                        string fileName = m_Context.GetDataFolder() + @"\contacts_" + curUserName + ".xml";
                        // On OK the whole list is written, whether the contact was deleted or
                        // kept.
                        XmlUtils.SerializeList(m_Contacts, "Contacts", fileName);
                    }
                }
                return contact;
            }
            catch (Exception ex)
            {
                m_Logger.Error("OpenContact() failed.", ex);
                return null;
            }
        }

        public Contact CreateContact(string phone, string name)
        {
            try
            {
                Contact contact = new Contact();
                // A new EntryId, which Contact.Id returns, so the lookups here find the contact
                // by it.
                contact.EntryId = Guid.NewGuid().ToString();
                contact.Name = name == null ? "New contact" : name;
                // A new contact starts with exactly one phone, the given number typed as Fax.
                contact.Phones = new List<Contact.Phone> { new Contact.Phone(phone, Contact.Phone.PhoneType.Fax) };
                ContactForm form = new ContactForm(m_Context, contact);
                if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Creating the list here lets a contact be created even when LoadContacts
                    // found no file.
                    if (m_Contacts == null)
                    {
                        m_Contacts = new List<Contact>();
                    }
                    m_Contacts.Add(contact);

                    string curUserName = WindowsIdentity.GetCurrent().Name.Replace('\\', '_');
                    string fileName = m_Context.GetDataFolder() + @"\contacts_" + curUserName + ".xml";
                    XmlUtils.SerializeList(m_Contacts, "Contacts", fileName);

                    return contact;
                }

                // A cancelled dialog adds nothing and returns null.
                return null;
            }
            catch (Exception ex)
            {
                m_Logger.Error("CreateContact() failed.", ex);
                return null;
            }
        }

        public void OpenJournalEntry(string entryId)
        {
            throw new NotSupportedException();
        }

        public void AddPhoneToContact(string entryId, string phone, Contact.Phone.PhoneType type)
        {
            try
            {
                // Does nothing when no list is loaded or the id is unknown. The phone is added
                // only to the in-memory contact, and this method writes no file.
                if (m_Contacts != null)
                {
                    Contact contact = m_Contacts.Find(c => { return c.Id == entryId; });
                    if (contact != null)
                    {
                        Contact.Phone newPhone = new Contact.Phone();
                        newPhone.Number = phone;
                        newPhone.Type = type;

                        // If the contact has a null Phones list, Add throws, and the error is only
                        // logged.
                        contact.Phones.Add(newPhone);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("AddPhoneToContact() failed.", ex);
            }
        }

        public void ResolveContactsInFile(string fileName)
        {
            throw new NotSupportedException();
        }

        public List<T> ResolveContacts <T> (List<T> list) where T : IXmlSerializable, new()
        {
            throw new NotSupportedException();
        }

        public List<Contact> GetContacts()
        {
            // Returns the provider's own list instance, so callers that change it change the
            // provider's data.
            return m_Contacts;
        }

        public bool ImportContacts(List<Contact> contacts, out int importedContactsCount, out int updatedContactsCount, out int failedPhonesCount)
        {
            // Zeroed up front, so the out values are defined on the early false return too.
            importedContactsCount = updatedContactsCount = failedPhonesCount = 0;

            try
            {
                // Null or empty input returns false and writes nothing.
                if (contacts == null || contacts.Count == 0)
                {
                    return false;
                }
                bool success = false;
                // With an empty store, every incoming contact is copied through importContact, so
                // each gets a new id, and all of them count as imported.
                if (m_Contacts == null || m_Contacts.Count == 0)
                {
                    m_Logger.Info("Import all the " + contacts.Count + " contacts");
                    m_Contacts = contacts.ConvertAll<Contact>(c => { return importContact(c); });
                    importedContactsCount = m_Contacts.Count;
                    success = true;
                }
                else
                {
                    foreach (var extContact in contacts)
                    {
                        // Matching is by trimmed, lower-cased name, so " Ann Lee" matches "ann
                        // lee". A null name on either side throws, which is logged and rethrown.
                        Contact contact = m_Contacts.Find(c => { return c.Name.Trim().ToLower() == extContact.Name.Trim().ToLower(); });
                        if (contact == null)
                        {
                            m_Logger.Info("Contact [" + extContact.Name + "] not found. import");
                            m_Contacts.Add(importContact(extContact));
                            importedContactsCount++;
                            success = true;
                        }
                        else if (extContact.Phones != null && extContact.Phones.Count > 0)
                        {
                            // Reached only when a match exists and the incoming contact has at
                            // least one phone. A match without incoming phones is neither changed
                            // nor counted.
                            m_Logger.Info("Contact [" + extContact.Name + "] found. ");
                            if (contact.Phones == null || contact.Phones.Count == 0)
                            {
                                m_Logger.Info("Import all phones");
                                // An existing contact with no phones takes all incoming phones,
                                // each cloned with its type mapped.
                                contact.Phones = extContact.Phones.ConvertAll<Contact.Phone>(p => { return importPhone(p); } );
                                updatedContactsCount++;
                                success = true;
                            }
                            else
                            {
                                bool update = false;
                                foreach (var phone in extContact.Phones)
                                {
                                    // A phone is new only if no existing number equals it after
                                    // StringUtils.TrimPhone on both sides.
                                    if (contact.Phones.Exists(p => { return StringUtils.TrimPhone(p.Number) == StringUtils.TrimPhone(phone.Number); }) == false)
                                    {
                                        m_Logger.Info("Import " + phone.Number);
                                        contact.Phones.Add(importPhone(phone));
                                        success = true;
                                        update = true;
                                    }
                                    else
                                    {
                                        m_Logger.Info("Found " + phone.Number);
                                    }
                                }
                                // Counts contacts, not phones: two new numbers on one contact add
                                // 1 to updatedContactsCount.
                                if (update)
                                {
                                    updatedContactsCount++;
                                }
                            }
                        }
                    }
                }
                m_Logger.Info("importedContactsCount=" + importedContactsCount + " updatedContactsCount=" + updatedContactsCount);
                // The file is rewritten only when at least one contact or phone was added.
                if (success)
                {
                    string curUserName = WindowsIdentity.GetCurrent().Name.Replace('\\', '_');
                    string fileName = m_Context.GetDataFolder() + @"\contacts_" + curUserName + ".xml";
                    XmlUtils.SerializeList(m_Contacts, "Contacts", fileName);
                }
                return success;
            }
            catch (Exception ex)
            {
                m_Logger.Error("ImportContacts() failed.", ex);
                // Unlike the other methods here, errors are rethrown to the caller after logging.
                throw;
            }
        }

        /// <summary>
        /// Collapses the types to five: Business2 becomes Business, Home2 becomes Home, PrimaryFax
        /// and HomeFax become Fax, and anything not listed becomes Other.
        /// </summary>
        private Contact.Phone.PhoneType importPhoneType(Contact.Phone.PhoneType type)
        {
            switch (type)
            {
                case Contact.Phone.PhoneType.Business:
                case Contact.Phone.PhoneType.Business2:
                    return Contact.Phone.PhoneType.Business;

                case Contact.Phone.PhoneType.Home:
                case Contact.Phone.PhoneType.Home2:
                    return Contact.Phone.PhoneType.Home;

                case Contact.Phone.PhoneType.Mobile:
                    return Contact.Phone.PhoneType.Mobile;

                case Contact.Phone.PhoneType.PrimaryFax:
                case Contact.Phone.PhoneType.Fax:
                case Contact.Phone.PhoneType.HomeFax:
                    return Contact.Phone.PhoneType.Fax;

                case Contact.Phone.PhoneType.Other:
                default:
                    return Contact.Phone.PhoneType.Other;
            }
        }

        private Contact.Phone importPhone(Contact.Phone phone)
        {
            Contact.Phone newPhone = phone.Clone();
            // The mapped type is set on the cloned phone, not on the phone passed in.
            newPhone.Type = importPhoneType(phone.Type);
            return newPhone;
        }

        private Contact importContact(Contact contact)
        {
            Contact newContact = contact.Clone();
            // A fresh EntryId keeps imported contacts from carrying over the source list's ids.
            newContact.EntryId = Guid.NewGuid().ToString();
            if (newContact.Phones != null)
            {
                // Remaps the phone types on the clone's Phones list.
                newContact.Phones.ForEach(p => { p.Type = importPhoneType(p.Type); });
            }
            return newContact;
        }
    }
}

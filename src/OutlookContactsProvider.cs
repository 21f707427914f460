/*
 * Wraps an external helper program, MapiUtils.exe in the application folder, behind
 * IContactsProvider. Each public operation builds a command-line switch, starts the helper through
 * createProcess, waits for it and treats a nonzero exit code as failure. Data crosses the process
 * boundary through temporary XML files named by the AppContext, which the helper reads or writes
 * and this class serializes or deserializes as Contact lists. ImportContacts merges an external
 * list into the loaded contacts in memory, using importContact, importPhone and importPhoneType to
 * move clashing phone types, then sends the whole merged list back to the helper. Failures are
 * logged and rethrown, except in IsAvailable.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace PrintFaxProcessor
{
	public class OutlookContactsProvider : IContactsProvider
	{
		/// <summary>
		/// Limit in milliseconds for WaitForExit in IsAvailable, LoadContacts and both resolve
		/// methods; when it runs out the helper is killed and the call fails. The other helper
		/// calls wait with no limit.
		/// </summary>
		private const int cProcessTimeout = 10000;

		private AppContext m_Context = null;
		private log4net.ILog m_Logger = log4net.LogManager.GetLogger(typeof(OutlookContactsProvider));

		public OutlookContactsProvider(AppContext context)
        {
			m_Context = context;
        }

		/// <summary>
		/// Availability is the helper's exit code for --check-outlook-enabled: 0 gives true, while
		/// any other code, a timeout or a start failure is logged and gives false, so this method
		/// does not throw.
		/// </summary>
		public bool IsAvailable()
		{
			try
			{
				using (Process proc = createProcess("--check-outlook-enabled"))
				{
					proc.Start();
					if (proc.WaitForExit(cProcessTimeout))
					{
						return (proc.ExitCode == 0);
					}
					else
					{
						// The hung helper is killed before throwing so it does not keep running
						// after the timeout.
						proc.Kill();
						throw new Exception("MapiUtils is hanging");
					}
				}
			}
			catch (Exception err)
			{
				m_Logger.Error("IsOutlookAvailable failed.", err);				
			}
			return false;
		}

		/// <summary>
		/// Has the helper dump contacts into a fresh temp XML file and deserializes it; the
		/// trailing 1 or 0 tells the helper whether to include phones. If the helper exits with 0
		/// but writes no file, an empty list is returned rather than null.
		/// </summary>
		public List<Contact> LoadContacts(bool withPhones = true)
		{			
			try
			{
				var fileName = m_Context.CreateTempFileName("xml");
				using (Process proc = createProcess($"--dump-contacts \"{fileName}\"" + (withPhones ? " 1" : " 0")))
				{
					proc.Start();
					if (proc.WaitForExit(cProcessTimeout))
					{
						if (proc.ExitCode != 0)
						{
							throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
						}
					}
					else
					{
						proc.Kill();
						throw new Exception("MapiUtils is hanging");
					}

					List<Contact> result = new List<Contact>();
					if (File.Exists(fileName))
					{
						try
						{
							result = XmlUtils.DeserializeList<Contact>(fileName);
						}
						catch
						{
							// A file that does not parse is written in full to the log before the
							// error is rethrown, so the helper's raw output can be inspected.
							m_Logger.Error("Bad contacts list");
							using (StreamReader sr = new StreamReader(fileName))
							{
								m_Logger.Info(sr.ReadToEnd());
							}
							throw;
						}
						File.Delete(fileName);
					}
					m_Logger.Info(result.Count + " contacts loaded from Outlook.");
					return result;
				}
			}
			catch (Exception err)
			{
				m_Logger.Error("LoadContacts failed.", err);
				throw;
			}
		}

		/// <summary>
		/// Loads the whole contact list without phones and compares each Id with entryId, so the
		/// cost grows with the size of the address book.
		/// </summary>
		public bool ContactExists(string entryId)
        {
			var list = LoadContacts(false);
			if (list == null)
				return false;
			return list.Find((c) => c.Id == entryId) != null;
        }

		public void OpenJournalEntry(string entryId)
		{
			try
			{
				using (Process proc = createProcess("--open-journal " + entryId))
				{
					proc.Start();
					proc.WaitForExit();

					if (proc.ExitCode != 0)
					{
						throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
					}
				}
			}
			catch (Exception err)
			{
				m_Logger.Error("OpenJournalEntry failed.", err);
				throw;
			}
		}

		/// <returns>Contact or null</returns>
		public Contact OpenContact(string entryId)
        {
			// Exit codes split three ways: above 0 throws, 0 reads the first contact the helper
			// wrote to the temp file, and below 0 returns null without reading it. The finally
			// block deletes the temp file on every path.
			string fileName = null;
			try
			{
				fileName = m_Context.CreateTempFileName("xml");
				using (Process proc = createProcess("--open-contact " + entryId + " \"" + fileName + "\""))
				{
					proc.Start();
					proc.WaitForExit();
					var code = proc.ExitCode;
					if (code > 0)
					{
						throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
					}
					if (code == 0)
					{
						var list = XmlUtils.DeserializeList<Contact>(fileName);
						if (list != null && list.Count > 0)
						{
							return list[0];
						}
					}
				}		
				return null;
			}
			catch (Exception err)
			{
				m_Logger.Error("OpenContact failed.", err);
				throw;
            }
			finally
			{
				File.Delete(fileName);
			}
		}

		/// <summary>
		/// Asks the helper to create a contact with the phone typed as Fax, and returns the contact
		/// read back from the temp file, with the same exit-code handling as OpenContact.
		/// </summary>
		public Contact CreateContact(string phone, string name)
		{
			string fileName = null;
			try
			{
				fileName = m_Context.CreateTempFileName("xml");
				string cmd = "--create-contact-with-type " + phone.TrimPhone();
				// The name is free text, so it goes through escapeArgument before being quoted;
				// without a name the helper gets one fewer positional argument.
				if (!string.IsNullOrWhiteSpace(name))
					cmd += " \"" + escapeArgument(name) + "\"";
				// Arguments go in this order: trimmed phone, an optional quoted name, the Fax
				// type's value, then the output file. The helper reads them by position, so the order
				// matters.
				cmd += " " + (int)Contact.Phone.PhoneType.Fax;
				cmd += " \"" + fileName + "\"";
				using (Process proc = createProcess(cmd))
				{
					proc.Start();
					proc.WaitForExit();
					var code = proc.ExitCode;
					if (code > 0)
					{
						throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
					}
					if (code == 0)
					{
						var list = XmlUtils.DeserializeList<Contact>(fileName);
						if (list != null && list.Count > 0)
						{
							return list[0];
						}
					}
				}
				return null;
			}
			catch (Exception err)
			{
				m_Logger.Error("CreateContact failed.", err);
				throw;
			}
			finally
			{
				File.Delete(fileName);
			}
		}

		/// <summary>
		/// The number is passed through TrimPhone and the type as its integer value; only a zero
		/// exit code counts as success.
		/// </summary>
		public void AddPhoneToContact(string entryId, string phone, Contact.Phone.PhoneType type)
		{
			try
			{
				using (Process proc = createProcess("--add-phone-to-contact " + entryId + " " + phone.TrimPhone() + " " + ((int)type).ToString()))
				{
					proc.Start();
					proc.WaitForExit();

					if (proc.ExitCode != 0)
					{
						throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
					}
				}
			}
			catch (Exception err)
			{
				m_Logger.Error("AddPhoneToContact failed.", err);
				throw;
			}
		}
		
		/// <summary>
		/// The helper rewrites the caller's file in place; unlike ResolveContacts, this method
		/// neither creates nor deletes the file.
		/// </summary>
		public void ResolveContactsInFile(string fileName)
        {
			try
			{
				using (Process proc = createProcess("--resolve-contacts \"" + fileName + "\""))
				{
					proc.Start();
					if (proc.WaitForExit(cProcessTimeout))
					{
						if (proc.ExitCode != 0)
						{
							throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
						}
					}
					else
					{
						proc.Kill();
						throw new Exception("MapiUtils is hanging");
					}
				}
			}
			catch (Exception err)
			{
				m_Logger.Error("ResolveContactsInFile failed.", err);
				throw;
			}
		}

		/// <summary>
		/// Round-trips the list through a temp file: it is serialized under an items root, resolved
		/// in place by the helper, then read back. The returned list therefore holds newly
		/// deserialized objects, not the caller's.
		/// </summary>
		public List<T> ResolveContacts<T>(List<T> list) where T: IXmlSerializable, new()
        {
			string fileName = null;
			try
			{
				fileName = m_Context.CreateTempFileName("xml");
				XmlUtils.SerializeList(list, "items", fileName);
				using (Process proc = createProcess("--resolve-contacts \"" + fileName + "\""))
				{
					proc.Start();
					if (proc.WaitForExit(cProcessTimeout))
					{
						if (proc.ExitCode != 0)
						{
							throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
						}
					}
					else
					{
						proc.Kill();
						throw new Exception("MapiUtils is hanging");
					}
				}
				return XmlUtils.DeserializeList<T>(fileName);
			}
			catch (Exception err)
			{
				m_Logger.Error("ResolveContacts failed.", err);
				throw;
			}
			finally
			{
				File.Delete(fileName);
			}
		}

		/// <summary>
		/// Builds the process but does not start it; callers start it and dispose it in a using
		/// block. UseShellExecute must be false for the stream redirection and CreateNoWindow to
		/// take effect. The full command line is logged before each call.
		/// </summary>
		private Process createProcess(string cmdLine)
        {
			Process proc = new Process();
			proc.StartInfo.FileName = m_Context.GetAppFolder() + "\\MapiUtils.exe";
			proc.StartInfo.CreateNoWindow = true;
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.RedirectStandardError = true;
			proc.StartInfo.RedirectStandardOutput = true;
			proc.StartInfo.Arguments = cmdLine;
			m_Logger.Info("Call: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
			return proc;
        }

		/// <summary>
		/// Escapes a value for a double-quoted Windows command-line argument. Backslashes before a
		/// quote are doubled and the quote gets its own backslash. Trailing backslashes are doubled
		/// so they do not escape the closing quote the caller adds. For example, a\"b becomes
		/// a\\\"b and c:\dir\ becomes c:\dir\\.
		/// </summary>
		private static string escapeArgument(string value)
		{
			string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
			return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
		}

        public List<Contact> GetContacts()
        {
			return LoadContacts(true);
        }

		/// <summary>
		/// Returns true when anything was added or changed and the merged list was sent with
		/// --import-contacts. The out counters are zeroed first, so they are set even on an early
		/// return or an exception.
		/// </summary>
		public bool ImportContacts(
			List<Contact> contacts,
			out int importedContactsCount,
			out int updatedContactsCount,
			out int failedPhonesCount)
		{
			failedPhonesCount = updatedContactsCount = importedContactsCount = 0;
			try
			{
				if(contacts == null || contacts.Count == 0)
                {
					m_Logger.Info("No contacts to import");
					return false;
                }

				m_Logger.Info("There are " + contacts.Count + " contacts to import");

				bool updated = false;
				var outlookContacts = LoadContacts();
				if (outlookContacts == null || outlookContacts.Count == 0)
				{
					m_Logger.Info("There are no Outlook contacts found");
					// With nothing to merge against, every incoming contact becomes a new one, so
					// the imported count equals the input count.
					outlookContacts = contacts.ConvertAll<Contact>((c)=> importContact(c));
					importedContactsCount = outlookContacts.Count;
					updated = true;
                }
				else
                {
					m_Logger.Info("There are " + outlookContacts.Count + " Outlook contact(s)");
					foreach (var extContact in contacts)
					{
						// Contacts are matched by name only, ignoring case and surrounding
						// whitespace; the first match wins.
						var intContact = outlookContacts.Find((c) => c.Name.Trim().ToLower() == extContact.Name.Trim().ToLower());
						if (intContact == null)
						{
							//create new contact
							outlookContacts.Add(importContact(extContact));
							importedContactsCount++;
							updated = true;
						}
						else
						{
							//update contacts by adding new phone numbers to it
							if (extContact.Phones != null && extContact.Phones.Count > 0)
							{
								// A matched contact with no phones takes all incoming phones.
								// Phones that importPhone rejects come back null, are counted as
								// failed and are removed.
								if(intContact.Phones == null || intContact.Phones.Count == 0)
                                {
									var list = extContact.Phones.ConvertAll<Contact.Phone>((p)=> importPhone(intContact, p));
									failedPhonesCount += list.RemoveAll((p) => p == null);
									if (list.Count > 0)
									{
										intContact.Phones = list;
										updatedContactsCount++;
										updated = true;
									}
								}
								else
								{
									bool contactUpdated = false;
									foreach (var phone in extContact.Phones)
									{
										// A phone is new only if no existing number equals it
										// after TrimPhone on both sides; duplicates are skipped
										// without counting as failures.
										if (!intContact.Phones.Exists((p) => p.Number.TrimPhone() == phone.Number.TrimPhone()))
										{
											var ph = importPhone(intContact, phone);
											if (ph != null)
											{
												intContact.Phones.Add(ph);
												updated = true;
												contactUpdated = true;
											}
											else
												failedPhonesCount++;
                                        }
									}
									// A contact counts as updated once, however many phones it
									// gained.
									if (contactUpdated)
										updatedContactsCount++;
								}
							}
						}
					}                   
				}
				m_Logger.Info("imported " + importedContactsCount + " updated " + updatedContactsCount + " failed " + failedPhonesCount);

				// The whole merged list, not just the changes, is written to a temp file and
				// passed to the helper.
				if (updated && outlookContacts != null && outlookContacts.Count > 0)
				{
					string fileName = m_Context.CreateTempFileName("xml");
					XmlUtils.SerializeList<Contact>(outlookContacts, "items", fileName);
					using (Process proc = createProcess("--import-contacts \"" + fileName + "\""))
					{
						proc.Start();
						proc.WaitForExit();
						File.Delete(fileName);

						if (proc.ExitCode != 0)
						{
							throw new InternalApplicationError("MapiUtils execution failed. Code=" + proc.ExitCode);
						}
					}
				}
				return updated;
			}
			catch (Exception err)
			{
				m_Logger.Error("ImportContacts failed.", err);
				throw;
			}
		}

		/// <summary>
		/// Copies the contact with EntryId cleared, then drops each phone whose type clashes with a
		/// sibling and cannot be moved to a free slot. The RemoveAll predicate changes types as it
		/// goes, so later phones are checked against ones already moved: two Business phones end up
		/// as Business2 and Business.
		/// </summary>
		private Contact importContact(Contact contact)
        {
			var newContact = contact.Clone();
			newContact.EntryId = "";

			if (newContact.Phones != null)
            {
				newContact.Phones.RemoveAll((p)=> !importPhoneType(newContact, p));
			}
			return newContact;
		}

		/// <summary>
		/// Works on a clone, so the incoming phone keeps its type. Returns null when the clone's
		/// type clashes with the contact's existing phones and no fallback slot is free.
		/// </summary>
		private Contact.Phone importPhone(Contact contact, Contact.Phone phone)
        {
			var intPhone = phone.Clone(); 
			if (!importPhoneType(contact, intPhone))
				return null;

			return intPhone;
		}

		/// <summary>
		/// When no other phone in the contact has the same type, the phone keeps its own and the
		/// result is true. On a clash it moves to the first free fallback: Business goes to
		/// Business2, Primary, then CompanyMain; Home goes to Home2, then Primary; Fax goes to
		/// PrimaryFax, then HomeFax. Any other clashing type, or all fallbacks taken, gives false.
		/// The p != phone check lets the phone be tested against the list it already sits in.
		/// </summary>
		private bool importPhoneType(Contact contact, Contact.Phone phone)
		{
			if (contact.Phones != null && contact.Phones.Count > 0)
			{
				if (contact.Phones.Exists((p) => (p != phone && phone.Type == p.Type)))
				{
					switch (phone.Type)
					{
						case Contact.Phone.PhoneType.Business:
							if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.Business2))
							{
								phone.Type = Contact.Phone.PhoneType.Business2;
								return true;
							}
							else if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.Primary))
							{
								phone.Type = Contact.Phone.PhoneType.Primary;
								return true;
							}
							else if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.CompanyMain))
							{
								phone.Type = Contact.Phone.PhoneType.CompanyMain;
								return true;
							}
							else
								return false;

						case Contact.Phone.PhoneType.Home:
							if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.Home2))
							{
								phone.Type = Contact.Phone.PhoneType.Home2;
								return true;
							}
							else if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.Primary))
							{
								phone.Type = Contact.Phone.PhoneType.Primary;
								return true;
							}
							else
								return false;

						case Contact.Phone.PhoneType.Fax:
							if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.PrimaryFax))
							{
								phone.Type = Contact.Phone.PhoneType.PrimaryFax;
								return true;
							}
							else if (!contact.Phones.Exists((p) => p.Type == Contact.Phone.PhoneType.HomeFax))
							{
								phone.Type = Contact.Phone.PhoneType.HomeFax;
								return true;
							}
							else
								return false;

						default:
							return false;
					}
				}
			}
			return true;
		}

	}
}

/*
 * Holds the app's settings and reads and writes them in the 32-bit registry view. Settings live at
 * three levels: a company-wide key, a product key beneath it, and a per-application subkey named
 * by the constructor argument. Every read tries the current user hive first and falls back to the
 * local machine hive, while every write goes to the current user hive only. Values are written as
 * text and converted back on read, and a missing value becomes the type's default.
 * CheckContactsProvider must run before GetContactsProvider or IsOutlookAvailable return anything
 * but null and false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using log4net;

namespace PrintFaxProcessor
{
    public class AppContext
    {
        /// <summary>
        /// Stored in the registry as its integer value. 0 (Undefined) is also what a missing
        /// setting reads as, which makes CheckContactsProvider pick a provider and save it.
        /// </summary>
        public enum ContactsProviderType
        {
            Undefined = 0,
            Internal,
            Outlook
        }

        private const String cCompany = "Dorvilor";
        private const String cProduct = "Print2Fax";
        private const String cMainKeyName = @"SOFTWARE\Dorvilor";
        private const String cProductKeyName = @"SOFTWARE\Dorvilor\Print2Fax";
        /// <summary>
        /// Number of recent fax numbers kept, in the values LastCNumber0 to LastCNumber9.
        /// </summary>
        private const int cMaxStoredNumbers = 10;

        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check even when nothing has
        /// subscribed.
        /// </summary>
        public event EventHandler<EventArgs> AccountChanged = delegate { };

        private String m_AppName;
        private ILog m_Logger = LogManager.GetLogger(typeof(AppContext));
        /// <summary>
        /// Null until CheckContactsProvider succeeds.
        /// </summary>
        private IContactsProvider m_ContactsProvider;
        /// <summary>
        /// False until CheckContactsProvider has probed availability; IsOutlookAvailable returns
        /// this cached result rather than probing again.
        /// </summary>
        private Boolean m_IsOutlookAvailable;

        public AppContext(string appName)
        {
            m_AppName = appName;
        }

        /// <summary>
        /// Chooses the contacts provider from the saved type and current availability. Returns true
        /// when a provider was set and false when any step threw, including the No answer below;
        /// the error is logged rather than passed on. For an Undefined setting the choice is also
        /// saved, so a later call goes straight to the Internal or Outlook branch.
        /// </summary>
        public Boolean CheckContactsProvider()
        {
            try
            {
                ContactsProviderType type = GetMainContactsProviderType();
                m_Logger.Info("Configured contacts provider type: " + type);

                // Availability is probed with a throwaway provider before the switch, so the
                // cached flag is set even when the internal provider ends up in use.
                m_IsOutlookAvailable = new OutlookContactsProvider(this).IsAvailable();
                m_Logger.Info("Outlook available: " + m_IsOutlookAvailable);

                switch (type)
                {
                    case ContactsProviderType.Undefined:
                        if (m_IsOutlookAvailable)
                        {
                            m_ContactsProvider = new OutlookContactsProvider(this);
                            SetMainContactsProviderType(ContactsProviderType.Outlook);
                        }
                        else
                        {
                            m_ContactsProvider = new InternalContactsProvider(this);
                            SetMainContactsProviderType(ContactsProviderType.Internal);
                        }
                        break;
                    case ContactsProviderType.Internal:
                        m_ContactsProvider = new InternalContactsProvider(this);
                        break;
                    case ContactsProviderType.Outlook:
                        // When the configured provider is unavailable, the user is asked to
                        // switch. A Yes answer is saved, and a No aborts the check.
                        if (m_IsOutlookAvailable)
                        {
                            m_ContactsProvider = new OutlookContactsProvider(this);
                        }
                        else
                        {
                            if (System.Windows.Forms.MessageBox.Show(
                                    "Microsoft Outlook is unavailable! Do you want to use the internal contacts base?",
                                    "Dorvilor: Warning",
                                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) ==
                                System.Windows.Forms.DialogResult.Yes)
                            {
                                m_ContactsProvider = new InternalContactsProvider(this);
                                SetMainContactsProviderType(ContactsProviderType.Internal);
                            }
                            else
                            {
                                throw new Exception("Microsoft Outlook is unavailable");
                            }
                        }
                        break;
                    default:
                        // Reached when the registry holds an integer outside the enum, for example
                        // 3. It is caught below and turns into a false result.
                        throw new Exception("Unknown contacts provider type");
                }

                m_Logger.Info("Contacts provider has been checked.");
                return true;
            }
            catch (Exception ex)
            {
                m_Logger.Error("CheckContactsProvider() failed.", ex);
            }
            return false;
        }

        public ContactsProviderType GetMainContactsProviderType()
        {
            // An unset value reads as 0, so this returns Undefined until a type has been saved.
            return (ContactsProviderType)readCommonValue<int>("MainContactsProvider");
        }

        public void SetMainContactsProviderType(ContactsProviderType value)
        {
            writeCommonValue("MainContactsProvider", (int)value);
        }

        public void NotifyAboutAccountChanged()
        {
            // Handlers receive null instead of EventArgs.Empty.
            AccountChanged(this, null);
        }

        public String GetCompany()
        {
            return cCompany;
        }

        public String GetProduct()
        {
            return cProduct;
        }

        public String GetAppName()
        {
            return m_AppName;
        }

        /// <summary>
        /// Read from the company-level key, not the product key.
        /// </summary>
        public String GetApiUrl()
        {
            return readGlobalValue<string>("ApiUrl");
        }

        public String GetCompanyUrl()
        {
            return readGlobalValue<string>("CompanyUrl");
        }

        /// <summary>
        /// Deletes the whole product key from the current user hive, so product and per-app values
        /// fall back to local machine values or type defaults. The company key, which holds the
        /// user name, password and URLs, is left alone.
        /// </summary>
        public void Reset()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                key.DeleteSubKeyTree(cProductKeyName);
            }
        }

        public IContactsProvider GetContactsProvider()
        {
            return m_ContactsProvider;
        }

        public Boolean IsOutlookAvailable()
        {
            return m_IsOutlookAvailable;
        }

        /// <summary>
        /// Virtual, so a subclass can supply these paths without reading the registry.
        /// </summary>
        public virtual String GetProductVersion()
        {
            return readCommonValue<string>("AppVersion");
        }

        public virtual String GetAppFolder()
        {
            return readCommonValue<string>("InstallDir");
        }

        public virtual String GetLogFolder()
        {
            return readCommonValue<string>("LogDir");
        }

        public virtual String GetTempFolder()
        {
            return readCommonValue<string>("TmpDir");
        }

        public virtual String GetFaxFolder()
        {
            return readCommonValue<string>("FaxDir");
        }

        public virtual String GetDataFolder()
        {
            return readCommonValue<string>("DataDir");
        }

        /// <summary>
        /// Joins the temp folder, a new GUID and the extension; for example, folder T and ext "pdf"
        /// give T\{guid}.pdf. The GUID keeps names distinct without checking the disk.
        /// </summary>
        public String CreateTempFileName(string ext = "tmp")
        {
            return GetTempFolder() + @"\" + System.Guid.NewGuid() + "." + ext;
        }

        public String GetUserName()
        {
            return readGlobalValue<string>("User");
        }

        /// <summary>
        /// Written to the company-level key in the current user hive, so it is kept through Reset.
        /// </summary>
        public void SetUserName(String value)
        {
            writeGlobalValue("User", value);
        }

        public String GetPassword()
        {
            return readGlobalValue<string>("Password");
        }

        public void SetPassword(String value)
        {
            writeGlobalValue("Password", value);
        }

        public String GetReportSmtpServer()
        {
            return readCommonValue<string>("ReportSmtpServer");
        }

        public int GetReportSmtpPort()
        {
            // Returns 0 when the port is not configured.
            return readCommonValue<int>("ReportSmtpPort");
        }

        public string GetReportSmtpUser()
        {
            return readCommonValue<string>("ReportUser");
        }

        public string GetReportSmtpPassword()
        {
            return readCommonValue<string>("ReportPassword");
        }

        public string GetReportSmtpFrom()
        {
            return readCommonValue<string>("ReportFrom");
        }

        public string GetReportSmtpTo()
        {
            return readCommonValue<string>("ReportTo");
        }

        /// <summary>
        /// Reads slots in order and stops at the first blank one, so a blank slot hides any values
        /// after it. The result has at most ten entries, most recent first, in the order
        /// setLastNumbers wrote them.
        /// </summary>
        public List<String> GetLastNumbers()
        {
            List<String> result = new List<string>();
            for (int i = 0; i < cMaxStoredNumbers; i++)
            {
                String number = readCommonValue<string>("LastCNumber" + i);
                if (String.IsNullOrWhiteSpace(number))
                {
                    break;
                }
                result.Add(number);
            }

            return result;
        }

        /// <summary>
        /// Moves the number to the front of the recent list, stored and compared in TrimPhone's
        /// output form. An existing entry is removed first so it is not duplicated; otherwise a
        /// full list drops its last, oldest entry. For example, [A, B, C] with B gives [B, A, C],
        /// and a full list of ten with a new X gives X followed by the first nine.
        /// </summary>
        public void SetLastNumber(String number)
        {
            List<String> list = GetLastNumbers();
            number = StringUtils.TrimPhone(number);
            if (list.Contains(number))
            {
                list.Remove(number);
            }
            else if (list.Count >= cMaxStoredNumbers)
            {
                list.RemoveAt(cMaxStoredNumbers - 1);
            }
            list.Insert(0, number);
            setLastNumbers(list);
        }

        /// <summary>
        /// Writes nothing when the trimmed number is not in the list.
        /// </summary>
        public void RemoveLastNumber(String number)
        {
            List<String> list = GetLastNumbers();
            number = StringUtils.TrimPhone(number);
            if (list.Contains(number))
            {
                list.Remove(number);
                setLastNumbers(list);
            }
        }

        /// <summary>
        /// Stored as 1 or 0. Any non-zero value reads as true and a missing value as false.
        /// </summary>
        public Boolean GetAddCoverPage()
        {
            return readCommonValue<int>("AddCoverPage") != 0;
        }

        public void SetAddCoverPage(Boolean value)
        {
            writeCommonValue("AddCoverPage", value ? 1 : 0);
        }

        public String GetCoverPageFullName()
        {
            return readCommonValue<string>("FaxCoverPageFullName");
        }

        public void SetCoverPageFullName(String value)
        {
            writeCommonValue("FaxCoverPageFullName", value);
        }

        public String GetCoverPageCompanyName()
        {
            return readCommonValue<string>("FaxCoverPageCompanyName");
        }

        public void SetCoverPageCompanyName(String value)
        {
            writeCommonValue("FaxCoverPageCompanyName", value);
        }

        public String GetCoverPageFontName()
        {
            return readCommonValue<string>("FaxCoverPageFontName");
        }

        public Single GetCoverPageFontSize()
        {
            // Returns 0 when unset.
            return readCommonValue<Single>("FaxCoverPageFontSize");
        }

        public Single GetCoverPageTitleFontSizeCoef()
        {
            return readCommonValue<Single>("FaxCoverPageTitleFontSizeCoef");
        }

        public String GetEMail()
        {
            return readCommonValue<string>("EMail");
        }

        public void SetEMail(String value)
        {
            writeCommonValue("EMail", value);
        }

        public String GetSNumber()
        {
            return readCommonValue<string>("SNumber");
        }

        public void SetSNumber(String value)
        {
            writeCommonValue("SNumber", value);
        }

        /// <summary>
        /// Writes up to ten slots in order and deletes the rest by writing null. This way entries
        /// left over from a longer earlier list cannot appear after the new ones.
        /// </summary>
        private void setLastNumbers(List<String> list)
        {
            int writeCount = Math.Min(cMaxStoredNumbers, list.Count);
            int i;
            for (i = 0; i < writeCount; i++)
            {
                writeCommonValue("LastCNumber" + i, list[i]);
            }
            for (; i < cMaxStoredNumbers; i++)
            {
                writeCommonValue("LastCNumber" + i, null);
            }
        }

        /// <summary>
        /// Company-level settings such as credentials and service URLs, shared by every application
        /// under that key.
        /// </summary>
        protected T readGlobalValue<T>(String name)
        {
            var value = readRegValue(RegistryHive.CurrentUser, cMainKeyName, name);
            if (value == null)
            {
                value = readRegValue(RegistryHive.LocalMachine, cMainKeyName, name);
            }
            return castValue<T>(value);
        }

        protected void writeGlobalValue(String name, object value)
        {
            writeRegValue(cMainKeyName, name, value);
        }

        /// <summary>
        /// Product-level settings, where a current user value overrides a local machine value of
        /// the same name.
        /// </summary>
        protected T readCommonValue<T>(String name)
        {
            var value = readRegValue(RegistryHive.CurrentUser, cProductKeyName, name);
            if (value == null)
            {
                value = readRegValue(RegistryHive.LocalMachine, cProductKeyName, name);
            }
            return castValue<T>(value);
        }

        protected void writeCommonValue(String name, object value)
        {
            writeRegValue(cProductKeyName, name, value);
        }

        /// <summary>
        /// Reads from a subkey of the product key named by the application name given to the
        /// constructor, so each application keeps its own copy of a setting.
        /// </summary>
        protected T readAppValue<T>(String name)
        {
            var value = readRegValue(RegistryHive.CurrentUser, cProductKeyName + @"\" + m_AppName, name);
            if (value == null)
            {
                value = readRegValue(RegistryHive.LocalMachine, cProductKeyName + @"\" + m_AppName, name);
            }
            return castValue<T>(value);
        }

        protected void writeAppValue(String name, object value)
        {
            writeRegValue(cProductKeyName + @"\" + m_AppName, name, value);
        }

        /// <summary>
        /// Returns default(T) for a missing value: 0, false or null. Convert.ChangeType turns the
        /// stored text back into T, for example "1" into 1 for int.
        /// </summary>
        private T castValue<T>(object value)
        {
            try
            {
                return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
            }
            catch (InvalidCastException ex)
            {
                m_Logger.Error("Cast failed", ex);
                return default(T);
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, so registry reads and writes through one AppContext
        /// run one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private object readRegValue(RegistryHive hive, String keyName, String name)
        {
            // Any registry error is logged and treated as a missing value, which then falls
            // through to the next hive or to default(T).
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                {
                    using (RegistryKey k = key.OpenSubKey(keyName))
                    {
                        if (k != null)
                        {
                            return k.GetValue(name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("readRegValue() failed", ex);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void writeRegValue(String keyName, String name, object value)
        {
            // Errors here are not caught, so a failed write reaches the caller.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                // Non-null values are stored as text through ToString, creating the key when
                // missing. Null deletes the value, and a missing key or value is ignored.
                if (value != null)
                {
                    using (RegistryKey k = key.CreateSubKey(keyName))
                    {
                        k.SetValue(name, value.ToString());
                    }
                }
                else
                {
                    using (RegistryKey k = key.OpenSubKey(keyName, true))
                    {
                        if (k != null)
                        {
                            k.DeleteValue(name, false);
                        }
                    }
                }
            }
        }
    }
}

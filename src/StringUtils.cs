/*
 * Phone and version string helpers: TrimPhone strips punctuation, FormatPhone and CheckPhone work
 * on its output to format or validate 10-digit numbers with an optional leading 1, and
 * CompareVersions orders dotted numeric versions.
 */
using System;
using System.Text;

namespace PrintFaxProcessor
{
    public static class StringUtils
    {
        public static string TrimPhone(this string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return "";
            }

            // Only space, parentheses, dash, dot and plus are removed; letters and other
            // characters stay, e.g. "+1 (555) 123-4567" becomes "15551234567".
            StringBuilder sb = new StringBuilder(phone);
            sb.Replace(" ", string.Empty);
            sb.Replace("(", string.Empty);
            sb.Replace(")", string.Empty);
            sb.Replace("-", string.Empty);
            sb.Replace(".", string.Empty);
            sb.Replace("+", string.Empty);

            return sb.ToString();
        }

        public static string FormatPhone(string phone)
        {
            string s = TrimPhone(phone);
            
            // A leading 1 on an 11-digit number is dropped, so "15551234567" becomes "5551234567"
            // and then formats as "1(555) 123-4567".
            if(s.Length==11 && s[0] == '1')
            {
                s = s.Substring(1);
            }

            if(s.Length==10)
            {
                return "1(" + s.Substring(0, 3) + ") " + s.Substring(3, 3) + "-" + s.Substring(6);
            }
            // Any other length returns the caller's original string, not the trimmed one, and null
            // input comes back as null.
            return phone;
        }

        public static bool CheckPhone(string phone)
        {
            string s=TrimPhone(phone);

            if (!string.IsNullOrEmpty(s))
            {
                // A leading 1 means the number must be 11 characters, so a 10-character
                // "1234567890" is rejected; characters are not checked to be digits.
                if(s[0]=='1')
                {
                    return s.Length == 11;
                }
                else if(s.Length==10 && s[0]!='0')
                {
                    return true;
                }
            }
            return false;
        }

        public static int CompareVersions(string ver1, string ver2)
        {
            if (string.IsNullOrWhiteSpace(ver1))
            {
                if (string.IsNullOrWhiteSpace(ver2))
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ver2))
                {
                    return 1;
                }
                else
                {
                    ver1 = ver1.Trim();
                    ver2 = ver2.Trim();

                    if (ver1 == ver2)
                        return 0;

                    string[] parts1 = ver1.Split('.');
                    string[] parts2 = ver2.Split('.');

                    int l1 = parts1.Length;
                    int l2 = parts2.Length;

                    int n = Math.Min(l1, l2);

                    for (int i = 0; i < n; i++)
                    {
                        int n1=int.Parse(parts1[i]);
                        int n2=int.Parse(parts2[i]);
                        if (n1 != n2)
                        {
                            return n1 < n2 ? -1 : 1;
                        }
                    }

                    if (l1 == l2)
                        return 0;

                    // When all shared parts match, the version with more parts is greater: "1.2"
                    // vs "1.2.0" gives -1, while "1.02" vs "1.2" gives 0.
                    return l1 < l2 ? -1 : 1;

                }
            }
        }
    }
}

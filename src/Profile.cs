/*
 * Holds a user's EMail address and an SNumber value as settable string properties.
 */
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PrintFaxProcessor
{
    public class Profile     
    {
        public string EMail { get; set; }

        public string SNumber { get; set; }

        public Profile()
        {
        }
    }
}

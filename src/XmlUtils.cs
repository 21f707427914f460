/*
 * Helpers for reading and writing simple element values and for storing lists of IXmlSerializable
 * objects as "item" children of a root. SerializeList writes one item element per object and lets
 * the object fill it; DeserializeList reverses this with a fresh T per item; AppendXmlFile merges
 * the items of one such file into another and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PrintFaxProcessor
{
    public class XmlUtils
    {
        public static XmlElement GetFirstElement(XmlElement parent, string name)
        {
            // GetElementsByTagName searches all descendants, not just direct children, so a nested
            // element with the same name can be returned.
            XmlNodeList l = parent.GetElementsByTagName(name);
            if (l != null && l.Count > 0)
            {
                return (XmlElement)l[0];
            }
            return null;
        }

        public static T GetElementValue<T>(XmlElement parent, string name, T defaultValue = default(T)) where T : struct
        {
            XmlElement e = GetFirstElement(parent, name);
            if (e != null)
            {
                try
                {
                    // Conversion failures are swallowed and give defaultValue, so "abc" read as
                    // int yields the default rather than an exception.
                    return (T)Convert.ChangeType(e.InnerText, typeof(T));
                }
                catch { }
            }
            return defaultValue;
        }

        public static string GetElementValue(XmlElement parent, string name, string defaultValue = "")
        {
            XmlElement e = GetFirstElement(parent, name);
            if (e == null)
                return defaultValue;
            return e.InnerText;
        }

        public static void SetElementValue(XmlElement parent, string name, string value)
        {
            // A null value writes nothing; otherwise a new element is always appended, so calling
            // twice with the same name creates two elements.
            if (value != null)
            {
                XmlDocument xmlDoc = parent.OwnerDocument;
                XmlElement e = (XmlElement)parent.AppendChild(xmlDoc.CreateElement(name));
                e.AppendChild(xmlDoc.CreateTextNode(value));
            }
        }

        public static void SerializeList<T>(List<T> list, XmlElement root) where T : IXmlSerializable
        {
            XmlDocument xmlDoc = root.OwnerDocument;
            foreach (T t in list)
            {
                t.Serialize((XmlElement)root.AppendChild(xmlDoc.CreateElement("item")));
            }
        }

        public static void SerializeList<T>(List<T> list, string rootName, string fileName) where T : IXmlSerializable
        {
            XmlDocument xmlDoc = new XmlDocument();
            SerializeList<T>(list, (XmlElement)xmlDoc.AppendChild(xmlDoc.CreateElement(rootName)));
            xmlDoc.Save(fileName);
        }

        public static List<T> DeserializeList<T>(XmlElement root) where T : IXmlSerializable, new()
        {
            List<T> list = new List<T>();
            // Unlike GetFirstElement, this selects only direct children named item; items nested
            // deeper are ignored.
            XmlNodeList nodeList = root.SelectNodes("item");
            foreach (XmlElement e in nodeList)
            {
                T t = new T();
                t.Deserialize(e);
                list.Add(t);
            }

            return list;
        }

        public static List<T> DeserializeList<T>(string fileName) where T : IXmlSerializable,new()
        {
            if (File.Exists(fileName))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fileName);
                return DeserializeList<T>(xmlDoc.DocumentElement);
            }
            // A missing file gives null, not an empty list.
            return null;
        }

        public static int AppendXmlFile(string mainFileName, string addFileName)
        {
            XmlDocument mainDoc = new XmlDocument();
            if(File.Exists(mainFileName))
            {
                mainDoc.Load(mainFileName);
            }
            else
            {
                // A new main file gets an items root so the appended items have a parent.
                mainDoc.AppendChild(mainDoc.CreateElement("items"));
            }

            int result = 0;
            if(File.Exists(addFileName))
            {
                XmlDocument addDoc=new XmlDocument();
                addDoc.Load(addFileName);

                XmlNodeList nodeList = addDoc.DocumentElement.SelectNodes("item");
                foreach (XmlElement e in nodeList)
                {
                    mainDoc.DocumentElement.AppendChild(mainDoc.ImportNode(e, true));
                    result++;
                }
                // The main file is saved only when the add file exists; the count is the number of
                // items appended.
                mainDoc.Save(mainFileName);
            }

            return result;
        }
    }
}

/*
 * Holds an address-book contact with its phone numbers and converts it to and from XML attributes
 * plus a nested "phones" element. The copy constructor and Clone make deep copies by cloning each
 * Phone, so editing a copy's list or entries leaves the source unchanged. FindPhone compares
 * numbers only after both sides pass through StringUtils.TrimPhone. Phone keeps its kind as an
 * enum, written to XML as its integer value, while TypeName maps it to and from lower-case labels.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PrintFaxProcessor
{
  [Serializable]
  public sealed class Contact : IXmlSerializable
  {
    // ==================================================================

    public Contact()
    {
      EntryId = "";
      Name = "";
      // A null Phones means no list at all: Serialize then writes no phones element and FindPhone
      // returns null.
      Phones = null;
    }

    public Contact(Contact c)
    {
      EntryId = c.EntryId;
      Name = c.Name;
      // A null source list stays null in the copy rather than becoming empty.
      if (c.Phones != null)
      {
        Phones = new List<Phone>();
        foreach (Phone p in c.Phones)
        {
          Phones.Add(p.Clone());
        }
      }
      else
      {
        Phones = null;
      }
    }

    public string Id
    {
      get { return EntryId; }
    }

    public override string ToString()
    {
      return Name;
    }

    public Contact Clone()
    {
      return new Contact(this);
    }

    // identifiers

    public string EntryId { get; set; }

    public string Name { get; set; }

    public List<Phone> Phones { get; set; }

    // --------------------------------------------------

    public Phone FindPhone(string number)
    {
      // The query and each stored number are normalized by the same TrimPhone call before
      // comparing; the first match is returned, or null when none matches.
      number = StringUtils.TrimPhone(number);
      if (Phones == null)
      {
        return null;
      }
      return Phones.Find(phone => StringUtils.TrimPhone(phone.Number) == number);
    }

    // ==================================================================
    // Nested Classes
    // ==================================================================

    [Serializable]
    public sealed class Phone : IXmlSerializable
    {
      /// <summary>
      /// These integer values are what Serialize writes to the type attribute, so renumbering a
      /// member changes how previously stored XML reads back.
      /// </summary>
      public enum PhoneType : int
      {
        Business=0,
        Business2=1,
        Home=2,
        Home2=3,
        PrimaryFax=4,
        Fax=5,
        HomeFax=6,
        Mobile=7,
        CompanyMain=8,
        Car=9,
        Primary=10,
        Other=11
      };

      // ==================================================================

      public Phone()
      {
      }

      public Phone(Phone ph)
      {
        Number = ph.Number;
        Type = ph.Type;
      }

      public Phone(string num, PhoneType type)
      {
        Number = num;
        Type = type;
      }

      public string Id
      {
        get { return Number; }
      }

      public override string ToString()
      {
        return StringUtils.FormatPhone(Number) + " - " + TypeName;
      }

      public Phone Clone()
      {
        return new Phone(this);
      }

      public string Number { get; set; }

      public PhoneType Type { get; set; }

      public string TypeName
      {
        get
        {
          switch (this.Type)
          {
            case PhoneType.Business: return "business";
            case PhoneType.Business2: return "business 2";
            case PhoneType.Home: return "home";
            case PhoneType.Home2: return "home 2";
            case PhoneType.Mobile: return "mobile";
            case PhoneType.CompanyMain: return "company main";
            case PhoneType.Car: return "car";
            case PhoneType.Primary: return "primary";
            case PhoneType.PrimaryFax: return "primary fax";
            case PhoneType.Fax: return "fax";
            case PhoneType.HomeFax: return "home fax";
            case PhoneType.Other: return "other";
            // Reached only for an integer with no member, such as 12 cast from a type attribute.
            default: return "";
          }
        }
        set
        {
          // Matching is case-insensitive, and any unrecognized label becomes Other, including the
          // empty string the getter returns for an unnamed value.
          switch (value.ToLower())
          {
            case "business": Type = PhoneType.Business; break;
            case "business 2": Type = PhoneType.Business2; break;
            case "home": Type = PhoneType.Home; break;
            case "home 2": Type = PhoneType.Home2; break;
            case "mobile": Type = PhoneType.Mobile; break;
            case "company main": Type = PhoneType.CompanyMain; break;
            case "car": Type = PhoneType.Car; break;
            case "primary": Type = PhoneType.Primary; break;
            case "primary fax": Type = PhoneType.PrimaryFax; break;
            case "fax": Type = PhoneType.Fax; break;
            case "home fax": Type = PhoneType.HomeFax; break;
            default: Type = PhoneType.Other; break;
          }
        }
      }

      // --------------------------------------------------

      public void Serialize(XmlElement elem)
      {
        if (!String.IsNullOrWhiteSpace(Number))
        {
          elem.SetAttribute("number", Number);
        }
        // The type is written even when a blank Number was skipped, so every phone element carries
        // a type.
        elem.SetAttribute("type", ((int)Type).ToString());
      }

      public void Deserialize(XmlElement elem)
      {
        if (elem.HasAttribute("number"))
        {
          Number = elem.GetAttribute("number");
        }
        if (elem.HasAttribute("type"))
        {
          // The parsed integer is cast with no range check, so a stored 12 yields a Type whose
          // TypeName is empty.
          Type = (PhoneType)int.Parse(elem.GetAttribute("type"));
        }
      }
    }

    // ==================================================================

    public void Serialize(XmlElement elem)
    {
      // Blank or whitespace-only fields are omitted rather than written as empty attributes.
      if (!string.IsNullOrWhiteSpace(this.EntryId))
      {
        elem.SetAttribute("contact_entryid", this.EntryId);
      }
      if (!string.IsNullOrWhiteSpace(this.Name))
      {
        elem.SetAttribute("contact_name", this.Name);
      }
      // An empty list is treated like null and produces no phones element, so reading it back
      // leaves Phones as it was before Deserialize.
      if (Phones != null && Phones.Count > 0)
      {
        XmlUtils.SerializeList(Phones, (XmlElement)elem.AppendChild(elem.OwnerDocument.CreateElement("phones")));
      }
    }

    public void Deserialize(XmlElement elem)
    {
      if (elem.HasAttribute("contact_entryid"))
      {
        EntryId = elem.GetAttribute("contact_entryid");
      }
      if (elem.HasAttribute("contact_name"))
      {
        Name = elem.GetAttribute("contact_name");
      }
      else
      {
        // A missing name gets a placeholder, unlike EntryId and Phones, which keep their current
        // values when their XML is absent.
        Name = "<Empty>";
      }
      XmlElement phones = XmlUtils.GetFirstElement(elem, "phones");
      if (phones != null)
      {
        Phones = XmlUtils.DeserializeList<Phone>(phones);
      }
    }
  }
}

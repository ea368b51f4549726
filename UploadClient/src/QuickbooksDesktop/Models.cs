using System.Xml.Serialization;

namespace Valdavik.QuickbooksDesktop.Models
{
    /// <summary>
    /// The qbXML document element. Only the response side that QuickbooksClient reads is mapped.
    /// </summary>
    [XmlRoot("QBXML")]
    public class QBXML
    {
        [XmlElement("QBXMLMsgsRs", typeof(QBXMLMsgsRs))]
        public object Item;
    }

    public class QBXMLMsgsRs
    {
        [XmlElement("CustomerQueryRs", typeof(CustomerQueryRsType))]
        public object[] Items;
    }

    public class CustomerQueryRsType
    {
        [XmlElement("CustomerRet")]
        public CustomerRet[] CustomerRet;

        [XmlAttribute("statusCode")]
        public string statusCode;

        [XmlAttribute("statusMessage")]
        public string statusMessage;
    }

    public class CustomerRet
    {
        public string ListID;
        public string TimeCreated;
        public string Name;
        public string IsActive;
        public ListRef ParentRef;
        public string FirstName;
        public string LastName;
        public string Phone;
        public string AltPhone;
        public string Email;

        [XmlElement("AdditionalContactRef")]
        public AdditionalContactRef[] AdditionalContactRef;
    }

    public class ListRef
    {
        public string ListID;
        public string FullName;
    }

    public class AdditionalContactRef
    {
        public string ContactName;
        public string ContactValue;
    }
}

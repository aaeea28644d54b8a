/*
 * The data file's schema, read with XmlSerializer: the remoting port, the devices the start
 * creates, and the records the controllers answer from (one small class each).
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TWS_Context
{
    [XmlRoot("MediaService")]
    public class CContextData
    {
        [XmlAttribute]
        public int Port;

        [XmlArrayItem("Device")]
        public List<CDeviceRecord> Devices = new List<CDeviceRecord>();

        [XmlArrayItem("DialingPlan")]
        public List<CDialingPlan> DialingPlans = new List<CDialingPlan>();

        [XmlArrayItem("Contact")]
        public List<CContactRecord> Contacts = new List<CContactRecord>();

        [XmlArrayItem("MediaFile")]
        public List<CMediaFile> MediaFiles = new List<CMediaFile>();

        [XmlArrayItem("Setting")]
        public List<CSetting> Settings = new List<CSetting>();

        [XmlArrayItem("Parameter")]
        public List<CParameter> Parameters = new List<CParameter>();

        public CDatabase Database = new CDatabase();
    }

    /// <summary>
    /// A media device the start creates: its room answers on Number for the Application.
    /// </summary>
    public class CDeviceRecord
    {
        [XmlAttribute] public string Number;
        [XmlAttribute] public string Guid;
        [XmlAttribute] public string DomainGuid;
        [XmlAttribute] public string Application;
        [XmlAttribute] public int RoomId;
    }

    /// <summary>
    /// A domain's numbering: internal numbers have at most InternalLength characters, external
    /// ones are dialled on the PBX behind OutsidePrefix.
    /// </summary>
    public class CDialingPlan
    {
        [XmlAttribute] public string DomainGuid;
        [XmlAttribute] public int InternalLength;
        [XmlAttribute] public string OutsidePrefix = string.Empty;
    }

    /// <summary>
    /// A contact, its number in the caller's form; no DomainGuid means every domain.
    /// </summary>
    public class CContactRecord
    {
        [XmlAttribute] public string Guid;
        [XmlAttribute] public string DomainGuid;
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Number;
    }

    /// <summary>
    /// A media file; a relative Path is under the TwsDataDirectory setting.
    /// </summary>
    public class CMediaFile
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Path;
    }

    public class CSetting
    {
        [XmlAttribute] public string Section;
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Value;
    }

    /// <summary>
    /// An application's parameter (Application: its short name or guid); no DomainGuid means the
    /// value of every domain that has none of its own.
    /// </summary>
    public class CParameter
    {
        [XmlAttribute] public string Application;
        [XmlAttribute] public string DomainGuid;
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Value;
    }
}

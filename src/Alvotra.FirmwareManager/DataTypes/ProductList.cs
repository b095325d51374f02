using System;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// ProductList and ApplicationVersionList share the root name "alvotra", so the document alone
    /// does not tell them apart. The type given to XmlSerializer decides which one is read.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("alvotra")]
    public class ProductList
    {
        /// <summary>
        /// List of products
        /// </summary>
        [System.Xml.Serialization.XmlElement("product")]
        public Product[] Products;
    }

    [Serializable]
    [System.Xml.Serialization.XmlRoot("alvotra")]
    public class ApplicationVersionList
    {
        /// <summary>
        /// List of applications
        /// </summary>
        [System.Xml.Serialization.XmlElement("application")]
        public AppVer[] Applications;
    }

    /// <summary>
    /// All values stay as raw attribute strings, and version and date are not parsed here.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlType("application")]
    public class AppVer
    {
        /// <summary>
        /// Name of the application
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name;

        /// <summary>
        /// Description of the application
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("description")]
        public string Description;

        /// <summary>
        /// Application version
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("version")]
        public string Version;

        /// <summary>
        /// Release date as a string
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("released")]
        public string ReleasedStr;
    }
}

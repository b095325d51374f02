/*
 * Loads the application settings once from ApplicationSettings.xml in Engine.ResourcesPath with
 * XmlSerializer, expecting an alvotra root that wraps an applicationSettings element, and caches
 * the inner AppSettings for every later call to Current. If opening or parsing the file fails, the
 * error is logged and built-in defaults are used instead.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	[Serializable]
	[XmlRoot("alvotra")]
	public class ApplicationSettings
	{
		[XmlElement("applicationSettings")]
		public AppSettings AppSettings;

		private static readonly object sync = new Object();

		public static AppSettings Current
		{
			get
			{
				// The lock makes concurrent first calls load the file only once. After that the
				// cached object is returned, and later edits to the file are not seen.
				lock (sync)
				{
					if (current == null)
					{
						try
						{
							using (var reader = new StreamReader(Path.Combine(Engine.ResourcesPath, "ApplicationSettings.xml")))
							{
								var serializer = new XmlSerializer(typeof(ApplicationSettings));
								current = ((ApplicationSettings)serializer.Deserialize(reader)).AppSettings;
							}
						}
						catch (Exception e)
						{
							Logger.ErrorFormat(78245, "{0}", e);
							// The defaults leave ReportFailureUrl and VirtualPortName null.
							current = new AppSettings
							{ 
								ProductsUrl = "https://updates.example/files/firmware/products.xml", 
								LatestVersionUrl = "https://updates.example/files/firmware/version.xml", 
								FwMangerMode = "word",
								FwManagerUrl = "https://updates.example/files/firmware/Alvotra Firmware Manager.pkg",
								CommDelay = 1000
							};
						}
					}
					return current;
				}
			}
		}

		private static AppSettings current { get; set; }
	}

	[XmlType("applicationSettings")]
	public class AppSettings
	{
		[XmlElement("productsUrl")]
		public string ProductsUrl;
		[XmlElement("latestVersionUrl")]
		public string LatestVersionUrl;
		[XmlElement("fwManagerUrl")]
		public string FwManagerUrl;
		[XmlElement("fwManagerMode")]
		public string FwMangerMode;
		[XmlElement("commDelay")]
		public int CommDelay;
		[XmlElement("reportFailureUrl")]
		public string ReportFailureUrl;
		[XmlElement("virtualPortName")]
		public string VirtualPortName;
	}
}

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace AU
{
	/// <summary>
	/// List of files an update downloads and installs, read from XML.
	/// </summary>
	public class DeploymentManifest
	{
		private List<DownloadEntry> downloads;
	
		public DeploymentManifest()
		{
			this.downloads = new List<DownloadEntry>();
		}
		
		/// <summary>
		/// Get-only list: XmlSerializer fills it by calling Add on the list the constructor made,
		/// so that constructor must keep creating it.
		/// </summary>
		public List<DownloadEntry> Downloads
		{
			get
			{
				return this.downloads;
			}
		}
	
		public static DeploymentManifest Load(string manifestFilePath)
		{
			// Only the empty string is rejected here; a null path fails later inside FileStream.
			if (manifestFilePath == "")
			{
				throw new ArgumentException("manifestFilePath should be specified.", "manifestFilePath");
			}
			XmlSerializer serializer = new XmlSerializer(typeof(DeploymentManifest));
			// Opened read-only so a manifest on a read-only share or in use elsewhere can still be
			// read.
			using (FileStream sr = new FileStream(manifestFilePath, FileMode.Open, FileAccess.Read))
			{
				DeploymentManifest manifest = (DeploymentManifest)serializer.Deserialize(sr);
				sr.Close();
				return manifest;
			}
		}
		
		public static DeploymentManifest LoadXml(string manifestData)
		{
			StringReader sr = new StringReader(manifestData);
			XmlTextReader reader = new XmlTextReader(sr);
			// A null resolver stops the reader fetching external DTDs or entities named in
			// downloaded manifest text.
			reader.XmlResolver = null;
			XmlSerializer serializer = new XmlSerializer(typeof(DeploymentManifest));
			DeploymentManifest manifest = (DeploymentManifest)serializer.Deserialize(reader);
			return manifest;
		}
	
		public static void Save(string manifestFilePath, DeploymentManifest manifest)
		{
			if (manifestFilePath == "")
			{
				throw new ArgumentException("manifestFilePath should be specified.", "manifestFilePath");
			}
			if (manifest == null)
			{
				throw new ArgumentException("manifest should be specified.", "manifest");
			}
			XmlSerializer serializer = new XmlSerializer(typeof(DeploymentManifest));
			using (FileStream sr = new FileStream(manifestFilePath, FileMode.Create))
			{
				serializer.Serialize(sr, manifest);
				sr.Close();
			}
		}
	}
}

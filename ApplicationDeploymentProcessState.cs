using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AU
{
	/// <summary>
	/// Progress record of an update in flight: the target version and its manifest, written to disk
	/// so the update can resume after a restart.
	/// </summary>
	public class ApplicationDeploymentProcessState
	{
		private string version;
		private DeploymentManifest manifest;
		private UpdateInfo updateInfo;
		private List<string> downloadedFiles = new List<string>();
		
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to rebuild the object on Load.
		/// </summary>
		public ApplicationDeploymentProcessState()
		{
		}
		
		public ApplicationDeploymentProcessState(string version, DeploymentManifest manifest)
			: this()
		{
			this.version = version;
			this.manifest = manifest;
		}

		public ApplicationDeploymentProcessState(UpdateInfo updateInfo, DeploymentManifest manifest)
			: this(updateInfo.Version, manifest)
		{
			this.updateInfo = updateInfo;
		}
		
		public string Version
		{
			get
			{
				return this.version;
			}
		
			set
			{
				this.version = value;
			}
		}
		
		/// <summary>
		/// Setting it sets Version to its version as well.
		/// </summary>
		public UpdateInfo UpdateInfo
		{
			get
			{
				return this.updateInfo;
			}
		
			set
			{
				this.updateInfo = value;
				this.version = value.Version;
			}
		}
		
		/// <summary>
		/// URLs of the files already downloaded; get-only, XmlSerializer adds to this list on Load.
		/// </summary>
		public List<string> DownloadedFiles
		{
			get
			{
				return this.downloadedFiles;
			}
		}
		
		public DeploymentManifest Manifest
		{
			get
			{
				return this.manifest;
			}
		
			set
			{
				this.manifest = value;
			}
		}
		
		public static ApplicationDeploymentProcessState Load(string filePath)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ApplicationDeploymentProcessState));
			// FileMode.Open throws if the file does not exist; callers must check or catch before
			// resuming.
			using (FileStream sr = new FileStream(filePath, FileMode.Open))
			{
				ApplicationDeploymentProcessState state = (ApplicationDeploymentProcessState)serializer.Deserialize(sr);
				sr.Close();
				return state;
			}
		}
	
		public static void Save(string filePath, ApplicationDeploymentProcessState state)
		{
			// Save creates the parent folder first because FileStream cannot create missing
			// directories.
			string folderPath = Path.GetDirectoryName(filePath);
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}
			XmlSerializer serializer = new XmlSerializer(typeof(ApplicationDeploymentProcessState));
			// FileMode.Create truncates an existing file, so a failed Serialize leaves a partial
			// or empty state file.
			using (FileStream sr = new FileStream(filePath, FileMode.Create))
			{
				serializer.Serialize(sr, state);
				sr.Close();
			}
		}
	}
}

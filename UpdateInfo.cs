using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace AU
{
	/// <summary>
	/// Summary of a published update, parsed from XML text rather than a file.
	/// </summary>
	public class UpdateInfo
	{
		/// <summary>
		/// Kept for XmlSerializer, which requires a public parameterless constructor.
		/// </summary>
		public UpdateInfo()
		{
		}

		private string name;
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		private string description;
		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}
		/// <summary>
		/// Stored as a string, so any version comparison is left to the caller's parsing.
		/// </summary>
		private string version;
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
		private string adapterversion;
		public string AdapterVersion
		{
			get
			{
				return this.adapterversion;
			}
			set
			{
				this.adapterversion = value;
			}

		}
		private string manifestPath;
		public string ManifestPath
		{
			get
			{
				return this.manifestPath;
			}
			set
			{
				this.manifestPath = value;
			}
		}
		private string changeLogFilePath;
		public string ChangeLogFilePath
		{
			get
			{
				return this.changeLogFilePath;
			}
			set
			{
				this.changeLogFilePath = value;
			}
		}
        /// <summary>
        /// 是否强制更新
        /// </summary>
		private bool arbitary;
		public bool Arbitary
		{
			get
			{
				return this.arbitary;
			}
			set
			{
				this.arbitary = value;
			}

		}

        /// <summary>
        /// 当前版本的发布日期
        /// </summary>
        private string releaseDate;
        public string ReleaseDate
        {
            get
            {
                return this.releaseDate;
            }
            set
            {
                this.releaseDate = value;
            }

        }


	   	/// <summary>
	   	/// Takes the XML content itself, not a path; malformed text throws
	   	/// InvalidOperationException from Deserialize.
	   	/// </summary>
	   	public static UpdateInfo Load(string update)
		{
			StringReader sr = new StringReader(update);
			XmlTextReader reader = new XmlTextReader(sr);
			// Disables external entity and DTD resolution for update text fetched from elsewhere.
			reader.XmlResolver = null;
			XmlSerializer serializer = new XmlSerializer(typeof(UpdateInfo));
			UpdateInfo info = (UpdateInfo)serializer.Deserialize(reader);
			return info;
		}
	}

}

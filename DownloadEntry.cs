using System;

namespace AU
{
	/// <summary>
	/// One file of a manifest: where to get it, where it goes and how to install it.
	/// </summary>
	public class DownloadEntry
	{
		/// <summary>
		/// Defaults set on the fields apply to any element missing from the XML, because
		/// XmlSerializer leaves absent members untouched.
		/// </summary>
		private bool ignore = false;
		private string uri;
		private string targetPath;
		private string targetFilename;
		/// <summary>
		/// Copy is the first enum member, so an entry without an InstallAction element is copied
		/// as-is.
		/// </summary>
		private InstallAction installAction = InstallAction.Copy;
		private bool afterRebootSystem = false;
        private bool bInWindow = false;

        private int serviceCode;
        private bool serviceRebootSystem = false;
        private string serviceProvider;
        private bool checkVersion = false;
        /// <summary>
        /// Kept as int rather than bool, so the XML may carry values beyond 0 and 1; 0 is the
        /// default.
        /// </summary>
        private int x64 = 0; 
		
		public bool Ignore
		{
			get
			{
				return this.ignore;
			}
		
			set
			{
				this.ignore = value;
			}
		}
		
		public string Uri
		{
			get
			{
				return this.uri;
			}
		
			set
			{
				this.uri = value;
			}
		}
		
		public string TargetPath
		{
			get
			{
				return this.targetPath;
			}
		
			set
			{
				this.targetPath = value;
			}
		}
		
		public string TargetFilename
		{
			get
			{
				return this.targetFilename;
			}
			set
			{
				this.targetFilename = value;
			}
		}
		
		public InstallAction InstallAction
		{
			get
			{
				return this.installAction;
			}
			set
			{
				this.installAction = value;
			}
		}
		
		public bool AfterRebootSystem
		{
			get
			{
				return this.afterRebootSystem;
			}
			set
			{
				this.afterRebootSystem = value;
			}
		}
        public bool InWindow
        {
            get
            {
                return this.bInWindow;
            }
            set
            {
                this.bInWindow = value;
            }
        }

        public int ServiceCode
        {
            get
            {
                return this.serviceCode;
            }

            set
            {
                this.serviceCode = value;
            }
        }
        public bool ServiceRebootSystem
        {
            get
            {
                return this.serviceRebootSystem;
            }
            set
            {
                this.serviceRebootSystem = value;
            }
        }

        public string ServiceProvider
        {
            get
            {
                return this.serviceProvider;
            }
            set
            {
                this.serviceProvider = value;
            }
        }

        public bool CheckVersion
        {
            get
            {
                return this.checkVersion;
            }

            set
            {
                this.checkVersion = value;
            }
        }

        public int X64
        {
            get
            {
                return this.x64;
            }

            set
            {
                this.x64 = value;
            }
        }

		/// <summary>
		/// Gives text such as "a.zip(UnzipCopy)" for logs and list displays; a null uri prints as
		/// empty.
		/// </summary>
		public override string ToString()
		{
			return this.uri + "(" + this.installAction + ")";
		}
	}
}

/*
 * Runs as a single-instance updater for another program. It finds that program's .config file,
 * either from the first argument or by scanning the startup folder, and opens it as the shared
 * Setting configuration. It then fetches an update description over HTTP and shows the update form
 * when the remote version is newer than the configured targetVersion. Every config lookup, proxy
 * choice and HTTP helper reads that same static _config, so Main must open it before any of them
 * run. After the form closes, the first argument is relaunched only if Updated is true, and the
 * process exits with code 100.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Configuration;
using System.Net;
using System.Threading;
namespace AU
{
    static class Program
    {
        /// <summary>
        /// Keys read from the target's appSettings by CreateProxy(); GetConfig returns each value
        /// as a trimmed string.
        /// </summary>
        internal const string SETTING_PROXY_TYPE = "SETTING.PROXY.TYPE";
        internal const string SETTING_PROXY_USER = "SETTING.PROXY.USER";
        internal const string SETTING_PROXY_PWD = "SETTING.PROXY.PWD";
        internal const string SETTING_PROXY_ADDRESS = "SETTING.PROXY.ADDRESS";
        internal const string SETTING_PROXY_PORT = "SETTING.PROXY.PORT";
        internal const string SETTING_PROXY_DOMAIN = "SETTING.PROXY.DOMAIN";
        /// <summary>
        /// Host substituted for the {SERVER} placeholder in GetCorrectUrl, and used by Main to
        /// build the default update service address.
        /// </summary>
        internal static string UPDATESERVER = "update.example";
        /// <summary>
        /// Main sets this to the service address that was actually queried, and only after the
        /// fetch succeeds.
        /// </summary>
        internal static string UPDATEURL = "";
        #region [ 辅助方法    ]
        internal static string GetCorrectUrl(Uri urlRoot, string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            // The placeholder must appear after the first character, so a url that begins with
            // {SERVER} skips this branch and is handled by the later cases.
            if (url.IndexOf("{SERVER}") > 0)
            {
                url = url.Replace("{SERVER}", UPDATESERVER);
                return url;
            }
            if (url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase)
            || url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase)
            || url.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))
            {
                return url;
            }
            if (url.StartsWith("/"))
            {
                url = urlRoot.Scheme + "://" + urlRoot.Host + ":" + urlRoot.Port + url;
                return url;
            }
            // Cuts AbsolutePath after its last slash to get the folder. When the only slash is the
            // leading one, as in /list.xml (LastIndexOf 0), the folder becomes /.
            string urlFolder = urlRoot.AbsolutePath;
            if (urlFolder.LastIndexOf('/') > 0)
            {
                urlFolder = urlFolder.Substring(0, urlFolder.LastIndexOf('/') + 1);
            }
            else
            {
                urlFolder = "/";
            }
            url = urlRoot.Scheme + "://" + urlRoot.Host + ":" + urlRoot.Port + urlFolder + url;
            return url;
        }
        /// <summary>
        /// Certificate callback installed by the HTTPS helpers; it accepts a server certificate
        /// only when no SSL policy error was reported.
        /// </summary>
        internal static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        internal static string GetConfig(string key)
        {
            return GetConfig(key, "");
        }
        /// <summary>
        /// Reads key from the target configuration opened in Main. A missing key, or a Setting that
        /// is still null, throws on the Value access, and the catch turns that into sDefault.
        /// </summary>
        internal static string GetConfig(string key, string sDefault)
        {
            string result = sDefault;
            try
            {
                result = Setting.AppSettings.Settings[key].Value;
            }
            catch (Exception)
            {
                result = sDefault;
            }
            // This check runs after the catch, so a key that is present but empty also falls back;
            // the default itself is returned without trimming.
            if (string.IsNullOrEmpty(result)) return sDefault;
            return result.Trim();
        }
        internal static int GetConfigInt(string key)
        {
            return GetConfigInt(key, 0);
        }
        /// <summary>
        /// Text that is not an integer, such as "12a", or a number beyond Int32 range returns
        /// iDefault instead of throwing.
        /// </summary>
        internal static int GetConfigInt(string key, int iDefault)
        {
            string value = GetConfig(key);
            if (string.IsNullOrEmpty(value)) return iDefault;
            try
            {
                return int.Parse(value);
            }
            catch (Exception)
            {
                return iDefault;
            }
        }
        internal static bool GetConfigBool(string key)
        {
            return GetConfigBool(key, false);
        }
        /// <summary>
        /// bool.Parse accepts only true or false in any letter case, so values such as "1" or "yes"
        /// return bDefault.
        /// </summary>
        internal static bool GetConfigBool(string key, bool bDefault)
        {
            string value = GetConfig(key);
            if (string.IsNullOrEmpty(value)) return bDefault;
            try
            {
                return bool.Parse(value);
            }
            catch (Exception)
            {
                return bDefault;
            }
        }
        /// <summary>
        /// Builds a proxy from the SETTING.PROXY.* keys, defaulting the type to "0" (no proxy) and
        /// the port to "1080".
        /// </summary>
        internal static System.Net.WebProxy CreateProxy()
        {
            return CreateProxy(GetConfig(SETTING_PROXY_TYPE, "0"), GetConfig(SETTING_PROXY_ADDRESS)
            , GetConfig(SETTING_PROXY_PORT, "1080"), GetConfig(SETTING_PROXY_USER), GetConfig(SETTING_PROXY_PWD), GetConfig(SETTING_PROXY_DOMAIN));
        }
        /// <summary>
        /// Returns a proxy only for type "1" with a non-empty address and port. Types "0" and "2",
        /// unknown types, and a missing address or port all give null. The port must parse as an
        /// integer, or int.Parse throws to the caller. With no user name, the process's default
        /// credentials are sent to the proxy.
        /// </summary>
        internal static System.Net.WebProxy CreateProxy(string networkType, string networkAddress, string networkPort, string networkUserName, string networkPassword, string networkField)
        {
            if (string.IsNullOrEmpty(networkType)) return null;
            networkType = networkType.Trim();
            if ("0".Equals(networkType)) return null;
            if (string.IsNullOrEmpty(networkAddress)) return null;
            if (string.IsNullOrEmpty(networkPort)) return null;
            if ("1".Equals(networkType))
            {
                System.Net.WebProxy myProxy = new System.Net.WebProxy(networkAddress, int.Parse(networkPort));
                if (string.IsNullOrEmpty(networkUserName))
                {
                    myProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }
                else
                {
                    myProxy.Credentials = new System.Net.NetworkCredential(networkUserName, networkPassword);
                }
                return myProxy;
            }
            else if ("2".Equals(networkType))
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// Called before every request in HttpGet and HttpPost; a null proxy leaves the request's
        /// own proxy setting untouched.
        /// </summary>
        internal static void SetProxyAuthenticate(HttpWebRequest request)
        {
            System.Net.WebProxy proxy = CreateProxy();
            if (proxy != null)
            {
                request.Proxy = proxy;
            }
        }
        #region [ HTTP操作常用方法]
        /// <summary>
        /// 以GET方法读取网页内容
        /// </summary>
        /// <param name="targetURL"></param>
        /// <returns></returns>
        internal static HttpWebResponse HttpGet(string targetURL, int timeOut)
        {
            // The callback is set on ServicePointManager, which is process-wide, so it stays in
            // force for every later HTTPS request in this process.
            if (targetURL.Substring(0, 8).ToLower().IndexOf("https://") == 0)
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                   new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
            }
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(targetURL);
            SetProxyAuthenticate(req);
            // NoCacheNoStore sends each check to the server instead of answering from a cached
            // copy.
            req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            // timeOut is given in seconds; Main passes 20, which becomes 20000 ms.
            req.Timeout = timeOut * 1000;
            req.KeepAlive = true;
            req.Method = "GET";
            req.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/4.0; .NET CLR 1.1.4322; .NET CLR 2.0.50727; .NET CLR 3.0.04506.30; .NET CLR 3.0.04506.648; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; .NET4.0C; .NET4.0E)";
            // GetResponse throws WebException on failures such as a timeout or an error status;
            // the caller must close the returned response.
            return (HttpWebResponse)req.GetResponse();
        }
        /// <summary>
        /// 使用POST方法向远程主机发送数据，获得反馈网页内容
        /// </summary>
        /// <param name="targetURL">远程网址URL</param>
        /// <param name="strContentType">样例:"application/x-www-form-urlencoded"</param>
        /// <param name="data">要提交的数据</param>
        /// <returns></returns>
        internal static HttpWebResponse HttpPost(string targetURL
        , string strContentType
        , byte[] data, int timeOut)
        {
            // Same setup as the GET overload, with a request body added.
            if (targetURL.Substring(0, 8).ToLower().IndexOf("https://") == 0)
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
            }
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(targetURL);
            SetProxyAuthenticate(req);
            req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            req.Timeout = timeOut * 1000;
            req.KeepAlive = true;
            req.Method = "POST";
            if (string.IsNullOrEmpty(strContentType)) strContentType = "application/x-www-form-urlencoded";
            req.ContentType = strContentType;
            // ContentLength must be set before the request stream is opened and must equal the
            // bytes written below.
            req.ContentLength = data.Length;
            req.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/4.0; .NET CLR 1.1.4322; .NET CLR 2.0.50727; .NET CLR 3.0.04506.30; .NET CLR 3.0.04506.648; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; .NET4.0C; .NET4.0E)";
            // The body is written and the stream closed before GetResponse, so the request is
            // complete when the response is awaited.
            Stream stream = req.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Flush();
            stream.Close();
            return (HttpWebResponse)req.GetResponse();
        }
        /// <summary>
        /// 以GET方法读取网页内容,返回字符
        /// </summary>
        /// <param name="targetURL"></param>
        /// <returns></returns>
        internal static string HttpGet(string targetURL, int timeOut, string htmlencoding)
        {
            // Reads the whole body as text, then closes the reader and the response.
            var resp = HttpGet(targetURL, timeOut);
            if (string.IsNullOrEmpty(htmlencoding)) htmlencoding = "UTF-8";
            // The response's ContentEncoding value is used as the charset name when present.
            // Otherwise htmlencoding is used, or UTF-8 when htmlencoding is empty.
            // Encoding.GetEncoding throws for a name it does not recognize.
            string charset = resp.ContentEncoding;
            if (charset == null || charset.Length < 1)
            {
                charset = htmlencoding;
            }
            StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding(charset));
            string html = sr.ReadToEnd();
            sr.Close();
            resp.Close();

            return html;
        }
        /// <summary>
        /// Appends one URL-encoded name=value pair, adding &amp; only when PostData already has
        /// content. Example: "a=1" with b and "x y" gives "a=1&amp;b=x+y".
        /// </summary>
        internal static string AppendHttpPostData(string PostData, string name, string value)
        {
            name = name.Trim();
            // A blank name leaves PostData unchanged; a null name throws on Trim above.
            if (string.IsNullOrEmpty(name)) return PostData;//不浪费时间
            if (string.IsNullOrEmpty(PostData)) PostData = "";
            else PostData += "&";
            PostData = PostData + name + "=" + HttpUtility.UrlEncode(value);
            return PostData;
        }
        /// <summary>
        /// 使用POST方法向远程主机发送数据，获得反馈网页内容
        /// 返回字符
        /// </summary>
        /// <param name="targetURL">远程网址URL</param>
        /// <param name="strContentType">样例:"application/x-www-form-urlencoded"</param>
        /// <param name="data">要提交的数据</param>
        /// <returns></returns>
        internal static string HttpPost(string targetURL, string strContentType, byte[] data, int timeOut, string htmlencoding)
        {
            // Mirrors the text GET overload: same charset choice and same closing of reader and
            // response.
            var resp = HttpPost(targetURL, strContentType, data, timeOut);

            if (string.IsNullOrEmpty(htmlencoding)) htmlencoding = "UTF-8";
            string charset = resp.ContentEncoding;
            if (charset == null || charset.Length < 1)
            {
                charset = htmlencoding;
            }
            StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding(charset));
            string html = sr.ReadToEnd();
            sr.Close();
            resp.Close();

            return html;
        }
        #endregion

        #endregion

        #region [ 应用环境程序集信息 ]
        //返回当前进程所在目录
        internal static string CurrentPath
        {
            get
            {
                // Folder of the running executable; Main scans it for *.exe.config when no target
                // is passed.
                return Application.StartupPath;
            }
        }

        /// <summary>
        /// Null until Main opens the target's .config; GetConfig and Main both read it through
        /// Setting.
        /// </summary>
        static private Configuration _config = null;
        internal static Configuration Setting
        {
            get { return _config; }
        }

        //此变量标示程序是否已经完成了升级
        private static bool _bUpdated = false;
        /// <summary>
        /// Main reads this after the update form closes and relaunches args[0] only when it is
        /// true.
        /// </summary>
        internal static bool Updated
        {
            get { return _bUpdated; }
            set { _bUpdated = value; }
        }
        #endregion

        private static Mutex singleInstance = null;
        private static string UniqueIdentifier
        {
            get
            {
                string entryName = "收款小精灵自动升级";
                string version = "0.0.0.0";
                return string.Format(formatMutexName, entryName, version);
            }
        }
        private const string formatMutexName = "autoappMutex-{0}-{1}";
        [STAThread]
        static void Main(string[] args)
        {
            // The mutex is created without initial ownership. WaitOne, with a 1 ms timeout, takes
            // ownership if no other instance holds it; otherwise this copy exits with code 0.
            // Holding the mutex in a static field keeps it for the life of the process.
            singleInstance = new Mutex(false, UniqueIdentifier);
            if (singleInstance.WaitOne(1, true) == false)
            {
                Environment.Exit(0);
            }
            else
            {
                //当前的进程全路径名
                string fname = "";
                //仅传入文件名到自动升级程序
                if (args.Length > 0) fname = args[0].Trim();

                // With no argument, the target is the first *.exe.config in the startup folder
                // whose name lacks .host.exe.config, taken in the order GetFiles returns.
                if (string.IsNullOrEmpty(fname))
                {
                    //找配置文件
                    DirectoryInfo dir = new DirectoryInfo(CurrentPath);
                    var files = dir.GetFiles("*.exe.config");
                    if (files.Length == 0)
                    {
                        MessageBox.Show("没有配置文件");
                        Environment.Exit(1);
                        return;
                    }
                    foreach (var f in files)
                    {
                        if (f.FullName.ToLower().IndexOf(".host.exe.config") == -1)
                        {
                            fname = f.FullName;
                            //去除掉.config
                            fname = fname.Substring(0, fname.Length - 7);
                            break;
                        }
                    }
                    // Reached when every config file found is a .host.exe.config one; exit code 2
                    // separates this case from code 1, where no config file exists at all.
                    if (string.IsNullOrEmpty(fname))
                    {
                        MessageBox.Show("没有发现配置文件。");
                        Environment.Exit(2);
                        return;
                    }
                }

                //尝试关掉CashClient
                Process[] pros = Process.GetProcessesByName("CashClient");
                // Only the first matching process is killed. Failures such as access denied, or
                // the process having already exited, are ignored.
                if (pros.Length > 0)
                {
                    //直接强制关掉
                    try
                    {
                        pros[0].Kill();
                    }
                    catch (Exception)
                    {
                    }
                }

                //专门打开此进程的配置文件
                string configFile = fname + ".config";
                ExeConfigurationFileMap cfg = new ExeConfigurationFileMap();
                cfg.ExeConfigFilename = configFile;
                // From here on, Setting is the target's configuration, so GetConfig lookups and
                // the proxy settings come from that file, not from this updater's own.
                _config = ConfigurationManager.OpenMappedExeConfiguration(cfg, ConfigurationUserLevel.None);

                //开始正式的程序的加载和执行
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                //取得升级服务器的有关信息
                string autoUpdateServiceUri = "";
                try
                {
                    // A missing key throws and is caught, which leads to the default address built
                    // from UPDATESERVER.
                    autoUpdateServiceUri = Setting.AppSettings.Settings["autoUpdateServiceUri"].Value;
                }
                catch (Exception)
                {
                    autoUpdateServiceUri = "";
                }
                if (string.IsNullOrEmpty(autoUpdateServiceUri))
                {
                    autoUpdateServiceUri = "http://" + UPDATESERVER + "/autoupdate.in";
                }

                // Unlike the service address, targetVersion has no fallback, so a missing key
                // throws here.
                string version = Setting.AppSettings.Settings["targetVersion"].Value;
                string responseXml = "";

                //开始专业的升级服务
                try
                {
                    // Uses a 20 s timeout and UTF-8 unless the response names another encoding;
                    // any failure shows the message and exits with code 3.
                    responseXml = HttpGet(autoUpdateServiceUri, 20, "utf-8");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("检查新版本出错。\r\n" + ex.Message);
                    Environment.Exit(3);
                    return;
                }
                UPDATEURL = autoUpdateServiceUri;
                //分析返回结果判断是否正常
                UpdateInfo info = UpdateInfo.Load(responseXml);
                //检查是否开始升级
                if (new System.Version(info.Version) > new System.Version(version))
                {
                    //启动自动刷新，判断是否升级已经完毕
                    string autostart = "";
                    // Automatic start is passed to the form only when the second argument, trimmed
                    // and compared in lower case, is "true". Any other value, or no second
                    // argument, passes false.
                    if (args.Length > 1) autostart = args[1].Trim();
                    if (string.IsNullOrEmpty(autostart)) autostart = "";
                    autostart = autostart.ToLower().Trim();
                    // Blocks until the update form closes. The comparison above uses
                    // System.Version, so 1.10.0 counts as newer than 1.9.0.
                    Application.Run(new frmAutoUpdate(info, autostart == "true"));
                }
                // Reached whether or not an update was needed; args[0] is restarted only when
                // Updated is true.
                if (args.Length > 0 && Updated)
                {
                    Process.Start(args[0]);
                }
                //退出
                Environment.Exit(100);
            }
        }
    }
}

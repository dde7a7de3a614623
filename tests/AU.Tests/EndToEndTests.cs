using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AU;
using Xunit;

// Runs the built AU.exe under mono, as the target application starts it, against an UpdateServer
// serving stubs/update-site.
public class EndToEndTests : IDisposable
{
    private readonly UpdateServer server = new UpdateServer(UpdateServer.RepoPath("stubs/update-site"));
    private readonly string dir = UpdateServer.NewFolder();

    public EndToEndTests()
    {
        foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
        {
            if (file.EndsWith("AU.exe") || file.EndsWith(".dll"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        File.Copy(UpdateServer.RepoPath("stubs/app/Demo.exe"), Path.Combine(dir, "Demo.exe"));
    }

    public void Dispose()
    {
        server.Dispose();
    }

    private void WriteConfig(string name, string targetVersion, string serviceUri, string moreSettings = "")
    {
        File.WriteAllText(Path.Combine(dir, name), "<configuration><appSettings>"
            + "<add key=\"targetVersion\" value=\"" + targetVersion + "\" />"
            + "<add key=\"autoUpdateServiceUri\" value=\"" + serviceUri + "\" />"
            + moreSettings + "</appSettings></configuration>");
    }

    private Process StartAU(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "AU.exe") + "\" " + string.Join(" ", args));
        start.UseShellExecute = false;
        start.WorkingDirectory = dir;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(start);
    }

    private int RunAU(params string[] args)
    {
        using (Process au = StartAU(args))
        {
            if (!au.WaitForExit(60000))
            {
                au.Kill();
                Assert.Fail("AU did not exit within 60 s (a message box?)");
            }
            return au.ExitCode;
        }
    }

    private string Read(string relative)
    {
        return File.ReadAllText(Path.Combine(dir, relative));
    }

    private string Site(string relative)
    {
        return File.ReadAllText(UpdateServer.RepoPath("stubs/update-site/" + relative));
    }

    [Fact]
    public void Update_InstallsWritesVersionAndRestartsTarget()
    {
        WriteConfig("Demo.exe.config", "1.0.0.0", server.Url("autoupdate.in"));

        Assert.Equal(100, RunAU(Path.Combine(dir, "Demo.exe")));

        Assert.Equal(Site("files/readme.txt"), Read("readme.txt"));
        Assert.Equal(Site("files/plugin.txt"), Read("plugins/plug.txt"));
        Assert.Equal("first file of data.zip\n", Read("data/one.txt"));
        Assert.Equal("second file of data.zip\n", Read("data/two.txt"));
        Assert.False(File.Exists(Path.Combine(dir, "only32.txt")));
        Assert.Contains("value=\"1.1.0.0\"", Read("Demo.exe.config"));
        Assert.False(Directory.Exists(Path.Combine(dir, "NewVersion")));
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "Demo.started")); i++) System.Threading.Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(dir, "Demo.started")));
    }

    [Fact]
    public void Install_NewerFileVersionUnderALongNameAndAServiceDllNotThereYet()
    {
        string site = UpdateServer.NewFolder();
        Directory.CreateDirectory(Path.Combine(site, "files"));
        File.Copy(UpdateServer.RepoPath("stubs/update-site/autoupdate.in"), Path.Combine(site, "autoupdate.in"));
        File.Copy(UpdateServer.RepoPath("stubs/update-site/files/readme.txt"), Path.Combine(site, "files/readme.txt"));
        // File versions 17.1300.x (new) and 2.9.3 (installed): older as text, newer as a version.
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(bin, "Microsoft.TestPlatform.CoreUtilities.dll"), Path.Combine(site, "files/lib.dll"));
        string longName = "a-library-with-a-file-name-longer-than-the-tray-icon-text-may-be.dll";
        File.Copy(Path.Combine(bin, "xunit.core.dll"), Path.Combine(dir, longName));
        File.WriteAllText(Path.Combine(site, "files/Update.manifest"), "<DeploymentManifest><Downloads>"
            + "<DownloadEntry><Uri>lib.dll</Uri><TargetFilename>" + longName + "</TargetFilename><CheckVersion>true</CheckVersion></DownloadEntry>"
            + "<DownloadEntry><Uri>readme.txt</Uri><ServiceCode>1</ServiceCode><ServiceProvider>service.dll</ServiceProvider>"
            + "<ServiceRebootSystem>true</ServiceRebootSystem></DownloadEntry></Downloads></DeploymentManifest>");
        using (UpdateServer siteServer = new UpdateServer(site))
        {
            WriteConfig("Demo.exe.config", "1.0.0.0", siteServer.Url("autoupdate.in"));

            Assert.Equal(100, RunAU(Path.Combine(dir, "Demo.exe")));
        }

        Assert.Equal(File.ReadAllBytes(Path.Combine(site, "files/lib.dll")), File.ReadAllBytes(Path.Combine(dir, longName)));
        Assert.Equal(Site("files/readme.txt"), Read("readme.txt"));
        Assert.Contains("value=\"1.1.0.0\"", Read("Demo.exe.config"));
    }

    [Fact]
    public void UpdateServerNotAnswering_TimesOutWithMessageAndExitCode3()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        WriteConfig("Demo.exe.config", "1.0.0.0", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/autoupdate.in");
        using (Process au = StartAU(Path.Combine(dir, "Demo.exe")))
        {
            // The listener accepts the connection and never answers; Return closes the "检查新版本出错" box.
            bool exited = false;
            for (int i = 0; i < 40 && !(exited = au.WaitForExit(1000)); i++)
                Process.Start("xdotool", "key Return").WaitForExit();
            if (!exited) au.Kill();
            listener.Stop();

            Assert.True(exited);
            Assert.Equal(3, au.ExitCode);
        }
    }

    [Fact]
    public void NoNewerVersion_DownloadsNothingAndDoesNotStartTarget()
    {
        WriteConfig("Demo.exe.config", "1.1.0.0", server.Url("autoupdate.in"));

        Assert.Equal(100, RunAU(Path.Combine(dir, "Demo.exe")));

        Assert.False(File.Exists(Path.Combine(dir, "Update.manifest")));
        System.Threading.Thread.Sleep(500);
        Assert.False(File.Exists(Path.Combine(dir, "Demo.started")));
    }

    [Fact]
    public void NoArgument_TakesTheExeConfigBesideAU()
    {
        WriteConfig("A.host.exe.config", "1.0.0.0", "http://127.0.0.1:1/autoupdate.in");
        WriteConfig("Demo.exe.config", "1.1.0.0", server.Url("autoupdate.in"));

        Assert.Equal(100, RunAU());

        Assert.Contains(server.Url("autoupdate.in"), server.Requests);
    }

    [Fact]
    public void StateOfSameVersion_ResumesFetchingOnlyFilesNotRecorded()
    {
        WriteConfig("Demo.exe.config", "1.0.0.0", server.Url("autoupdate.in"));
        ApplicationDeploymentProcessState state = new ApplicationDeploymentProcessState(
            UpdateInfo.Load(Site("autoupdate.in")),
            DeploymentManifest.LoadXml(Site("files/Update.manifest")));
        state.DownloadedFiles.Add(server.Url("files/readme.txt"));
        ApplicationDeploymentProcessState.Save(Path.Combine(dir, "NewVersion/state.sav"), state);
        File.WriteAllText(Path.Combine(dir, "NewVersion/readme.txt"), "downloaded before");
        Directory.CreateDirectory(Path.Combine(dir, "NewVersion/plugins"));
        File.WriteAllText(Path.Combine(dir, "NewVersion/plugins/plug.txt"), "cut off, not recorded");
        server.Missing.Add("/files/readme.txt");

        Assert.Equal(100, RunAU(Path.Combine(dir, "Demo.exe"), "true"));

        Assert.Equal("downloaded before", Read("readme.txt"));
        Assert.Equal(Site("files/plugin.txt"), Read("plugins/plug.txt"));
        Assert.DoesNotContain(server.Url("files/readme.txt"), server.Requests);
    }

    [Fact]
    public void ProxySetting_SendsEveryRequestThroughTheProxy()
    {
        WriteConfig("Demo.exe.config", "1.0.0.0", "http://update.invalid/autoupdate.in",
            "<add key=\"SETTING.PROXY.TYPE\" value=\"1\" /><add key=\"SETTING.PROXY.ADDRESS\" value=\"127.0.0.1\" />"
            + "<add key=\"SETTING.PROXY.PORT\" value=\"" + server.Port + "\" />");

        Assert.Equal(100, RunAU(Path.Combine(dir, "Demo.exe")));

        Assert.Equal(Site("files/readme.txt"), Read("readme.txt"));
        Assert.All(server.Requests, url => Assert.StartsWith("http://update.invalid", url));
    }

    [Fact]
    public void RunningCashClient_IsKilledAtStart()
    {
        WriteConfig("Demo.exe.config", "1.1.0.0", server.Url("autoupdate.in"));
        File.Copy("/bin/sleep", Path.Combine(dir, "CashClient"));
        Process.Start("chmod", "+x \"" + Path.Combine(dir, "CashClient") + "\"").WaitForExit();
        using (Process cashClient = Process.Start(new ProcessStartInfo(Path.Combine(dir, "CashClient"), "60") { UseShellExecute = false }))
        {
            Assert.Equal(100, RunAU(Path.Combine(dir, "Demo.exe")));

            Assert.True(cashClient.WaitForExit(5000));
        }
    }
}

using System.IO;
using System.Threading;
using AU;
using Xunit;

public class ApplicationDeploymentProcessTests
{
    [Fact]
    public void FailedDownloadNotCanceledByTheListener_IsNotRecordedAsDownloaded()
    {
        using (UpdateServer server = new UpdateServer(UpdateServer.RepoPath("stubs/update-site")))
        {
            UpdateInfo info = UpdateInfo.Load(File.ReadAllText(UpdateServer.RepoPath("stubs/update-site/autoupdate.in")));
            DeploymentManifest manifest = DeploymentManifest.LoadXml(
                "<DeploymentManifest><Downloads><DownloadEntry><Uri>none.txt</Uri></DownloadEntry></Downloads></DeploymentManifest>");
            ApplicationDeploymentProcess process = new ApplicationDeploymentProcess(UpdateServer.NewFolder(), info, manifest, server.Url("files/Update.manifest"));
            ManualResetEvent errorReported = new ManualResetEvent(false);
            bool installReady = false;
            process.DownloadProgressReport += (sender, e) => { if (e.Error != null) errorReported.Set(); };
            process.InstallReady += (sender, e) => { installReady = true; e.Cancel = true; };

            process.Run();

            Assert.True(errorReported.WaitOne(10000));
            Thread.Sleep(500);
            Assert.False(process.IsDownloadCompleted);
            Assert.False(installReady);
        }
    }
}

using System.IO;
using AU;
using Xunit;

public class ManifestTests
{
    private static readonly string Site = UpdateServer.RepoPath("stubs/update-site");

    [Fact]
    public void UpdateInfoAndManifest_LoadFromXml()
    {
        UpdateInfo info = UpdateInfo.Load(File.ReadAllText(Path.Combine(Site, "autoupdate.in")));
        Assert.Equal("1.1.0.0", info.Version);
        Assert.Equal("files/Update.manifest", info.ManifestPath);

        DeploymentManifest manifest = DeploymentManifest.Load(Path.Combine(Site, "files/Update.manifest"));
        Assert.Equal(4, manifest.Downloads.Count);
        Assert.Equal(InstallAction.Copy, manifest.Downloads[0].InstallAction);
        Assert.Equal("plugins", manifest.Downloads[1].TargetPath);
        Assert.Equal("plug.txt", manifest.Downloads[1].TargetFilename);
        Assert.Equal(InstallAction.UnzipCopy, manifest.Downloads[2].InstallAction);
        Assert.Equal(1, manifest.Downloads[3].X64);
    }

    [Fact]
    public void State_SaveThenLoadKeepsVersionManifestAndDownloadedFiles()
    {
        UpdateInfo info = UpdateInfo.Load(File.ReadAllText(Path.Combine(Site, "autoupdate.in")));
        DeploymentManifest manifest = DeploymentManifest.Load(Path.Combine(Site, "files/Update.manifest"));
        ApplicationDeploymentProcessState state = new ApplicationDeploymentProcessState(info, manifest);
        state.DownloadedFiles.Add("http://127.0.0.1:8765/files/readme.txt");
        string file = Path.Combine(UpdateServer.NewFolder(), "NewVersion/state.sav");

        ApplicationDeploymentProcessState.Save(file, state);
        ApplicationDeploymentProcessState loaded = ApplicationDeploymentProcessState.Load(file);

        Assert.Equal("1.1.0.0", loaded.UpdateInfo.Version);
        Assert.Equal("1.1.0.0", loaded.Version);
        Assert.Equal(4, loaded.Manifest.Downloads.Count);
        Assert.Equal(InstallAction.UnzipCopy, loaded.Manifest.Downloads[2].InstallAction);
        Assert.Equal(new[] { "http://127.0.0.1:8765/files/readme.txt" }, loaded.DownloadedFiles);
    }
}

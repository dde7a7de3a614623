using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AU;
using Xunit;

public class FileDownloaderTests
{
    private static FileDownloadCompletedEventArgs Download(FileDownloader downloader, string url, string folder)
    {
        FileDownloadCompletedEventArgs completed = null;
        downloader.DownloadCompleted += (sender, e) => completed = e;
        downloader.Download(url, folder);
        Assert.NotNull(completed);
        return completed;
    }

    [Fact]
    public void Download_SavesBodyUnderUrlFileNameWithoutQuery()
    {
        using (UpdateServer server = new UpdateServer(UpdateServer.RepoPath("stubs/update-site")))
        {
            string folder = UpdateServer.NewFolder();
            FileDownloadCompletedEventArgs e = Download(new FileDownloader(), server.Url("files/readme.txt?v=2"), folder);

            Assert.Null(e.Error);
            Assert.Equal(Path.Combine(folder, "readme.txt"), e.Result);
            Assert.Equal(File.ReadAllText(UpdateServer.RepoPath("stubs/update-site/files/readme.txt")), File.ReadAllText(e.Result));
        }
    }

    [Fact]
    public void Download_ErrorsComeInCompletedInsteadOfThrowing()
    {
        using (UpdateServer server = new UpdateServer(UpdateServer.RepoPath("stubs/update-site")))
        {
            string folder = UpdateServer.NewFolder();
            Assert.IsType<System.Net.WebException>(Download(new FileDownloader(), server.Url("files/none.txt"), folder).Error);

            File.WriteAllText(Path.Combine(folder, "Update.manifest"), "old");
            FileDownloader noOverwrite = new FileDownloader();
            noOverwrite.Overwrite = false;
            noOverwrite.DownloadFilename = "Update.manifest";
            Assert.IsType<IOException>(Download(noOverwrite, server.Url("files/Update.manifest"), folder).Error);
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "Update.manifest")));
        }
    }

    [Fact]
    public void Download_CutOffLeavesNoPartialFile()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                stream.Read(new byte[4096], 0, 4096);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\npart");
                stream.Write(head, 0, head.Length);
            }
        }) { IsBackground = true }.Start();
        string folder = UpdateServer.NewFolder();

        FileDownloadCompletedEventArgs e = Download(new FileDownloader(), "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/a.bin", folder);

        listener.Stop();
        Assert.NotNull(e.Error);
        Assert.False(File.Exists(e.Result));
    }
}

using System.IO;
using System.Text;
using AU;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

public class ZipHelpTests
{
    [Fact]
    public void UnZip_ExtractsEntriesWithFoldersAndSkipsOnesOutsideTheFolder()
    {
        string folder = UpdateServer.NewFolder();
        string zip = Path.Combine(folder, "a.zip");
        using (ZipOutputStream stream = new ZipOutputStream(File.Create(zip)))
        {
            stream.PutNextEntry(new ZipEntry("sub/"));
            foreach (string name in new[] { "one.txt", "sub/deeper/two.txt", "../evil.txt" })
            {
                stream.PutNextEntry(new ZipEntry(name));
                byte[] data = Encoding.UTF8.GetBytes("data of " + name);
                stream.Write(data, 0, data.Length);
            }
        }
        string target = Path.Combine(folder, "target");
        Directory.CreateDirectory(target);

        ZipHelp.UnZip(zip, target, 4096);

        Assert.Equal("data of one.txt", File.ReadAllText(Path.Combine(target, "one.txt")));
        Assert.Equal("data of sub/deeper/two.txt", File.ReadAllText(Path.Combine(target, "sub/deeper/two.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "evil.txt")));
    }
}

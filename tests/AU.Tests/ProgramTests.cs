using System;
using System.Net;
using AU;
using Xunit;

public class ProgramTests
{
    [Theory]
    [InlineData("http://{SERVER}/files/a.zip", "http://update.example/files/a.zip")]
    [InlineData("https://other.example/a.zip", "https://other.example/a.zip")]
    [InlineData("/files/a.zip", "http://h.example:8080/files/a.zip")]
    [InlineData("files/a.zip", "http://h.example:8080/au/files/a.zip")]
    public void GetCorrectUrl_ResolvesAgainstTheUpdateInfoUrl(string url, string expected)
    {
        Assert.Equal(expected, Program.GetCorrectUrl(new Uri("http://h.example:8080/au/autoupdate.in"), url));
    }

    [Fact]
    public void GetCorrectUrl_RelativeToAUrlAtTheRoot()
    {
        Assert.Equal("http://h.example:80/a.zip", Program.GetCorrectUrl(new Uri("http://h.example/autoupdate.in"), "a.zip"));
    }

    [Theory]
    [InlineData("0", "127.0.0.1")]
    [InlineData("2", "127.0.0.1")]
    [InlineData("1", "")]
    public void CreateProxy_NoneUnlessTypeOneWithAddress(string type, string address)
    {
        Assert.Null(Program.CreateProxy(type, address, "3128", "", "", ""));
    }

    [Fact]
    public void CreateProxy_TypeOneUsesAddressPortAndUser()
    {
        WebProxy proxy = Program.CreateProxy("1", "127.0.0.1", "3128", "me", "secret", "");
        Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Address);
        Assert.Equal("me", ((NetworkCredential)proxy.Credentials).UserName);
    }
}

using System.IO;
using Ged.WindowsService;
using Xunit;

public class GedClientTests
{
    static string[] Codes(GedClient c) => new[] { c.typeAlpha_Galaxie, c.typeAlpha_Mobile, c.typeAlpha_Navigateur, c.typeAlpha_Outlook, c.typeAlpha_RendaTo };

    [Fact]
    public void TypeCodesComeFromTheTypesFileElse99()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.WriteAllText(Path.Combine(dir, "AlphaExpert.Types.xml"),
            "<types><type id=\"12\">RendaTo Mobile</type><type id=\"7\">RendaTo.fr</type><type id=\"3\">Autre</type></types>");
        var client = new GedClient { PathOutput = dir };
        client.GetTypeDocAlphaExpert();
        Assert.Equal(new[] { "99", "12", "99", "99", "7" }, Codes(client));

        File.Delete(Path.Combine(dir, "AlphaExpert.Types.xml"));
        client = new GedClient { PathOutput = dir };
        client.GetTypeDocAlphaExpert();
        Assert.Equal(new[] { "99", "99", "99", "99", "99" }, Codes(client));
    }
}

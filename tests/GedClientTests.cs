using System.IO;
using Ged.WindowsService;
using Xunit;

public class GedClientTests
{
    [Fact]
    public void TypeCodesComeFromTheTypesFileElse99()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.WriteAllText(Path.Combine(dir, "AlphaExpert.Types.xml"),
            "<types><type id=\"12\">RendaTo Mobile</type><type id=\"7\">RendaTo.fr</type><type id=\"3\">Autre</type></types>");
        var client = new GedClient { PathOutput = dir };
        client.GetTypeDocAlphaExpert();
        Assert.Equal(new[] { "99", "12", "99", "99", "7" }, new[] { client.typeAlpha_Galaxie, client.typeAlpha_Mobile,
            client.typeAlpha_Navigateur, client.typeAlpha_Outlook, client.typeAlpha_RendaTo });
    }
}

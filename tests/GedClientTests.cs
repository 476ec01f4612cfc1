using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ged.WindowsService;
using Xunit;

public class GedClientTests
{
    /// <summary>
    /// The five codes are always listed in this order (Galaxie, Mobile, Navigateur, Outlook,
    /// RendaTo), and the expected arrays below are read in the same order.
    /// </summary>
    static string[] Codes(GedClient c) => new[] { c.typeAlpha_Galaxie, c.typeAlpha_Mobile, c.typeAlpha_Navigateur, c.typeAlpha_Outlook, c.typeAlpha_RendaTo };

    /// <summary>A client of the stand-in's sample user; the stand-in is started on first use.</summary>
    static GedClient SampleUser(string password = "demo")
    {
        // Reading StandIn.Url runs StandIn's static setup the first time. That setup starts the
        // server and waits until its port accepts connections.
        Assert.NotNull(StandIn.Url);
        return new GedClient { Email = "demo@example.com", Password = password, Account = "CABINET", OutputFormat = "yyyyMMddHHmmss" };
    }

    [Fact]
    public void TypeCodesComeFromTheTypesFileElse99()
    {
        string dir = StandIn.NewFolder();
        File.WriteAllText(Path.Combine(dir, "AlphaExpert.Types.xml"),
            "<types><type id=\"12\">RendaTo Mobile</type><type id=\"7\">RendaTo.fr</type><type id=\"3\">Autre</type></types>");
        var client = new GedClient { PathOutput = dir };
        client.GetTypeDocAlphaExpert();
        // Worked example: "RendaTo Mobile" maps to 12 and "RendaTo.fr" to 7. Mobile gets 12 and
        // RendaTo gets 7, while "Autre" (3) matches no code, so the other three fall back to 99.
        Assert.Equal(new[] { "99", "12", "99", "99", "7" }, Codes(client));

        File.Delete(Path.Combine(dir, "AlphaExpert.Types.xml"));
        // A fresh client is used so that codes from the first call cannot carry over. With no
        // types file, all five are expected to be 99.
        client = new GedClient { PathOutput = dir };
        client.GetTypeDocAlphaExpert();
        Assert.Equal(new[] { "99", "99", "99", "99", "99" }, Codes(client));
    }

    [Fact]
    public async Task AccountCallsOfTheSignedInUser()
    {
        GedClient client = SampleUser();
        int changes = 0;
        // Counts every ConnectionChanged event. One Login and one Logout must give exactly two.
        client.ConnectionChanged += (s, e) => changes++;
        await client.Login();
        Assert.True(client.IsConnected);

        Assert.Equal(new[] { "CABINET", "ANNEXE" }, await client.GetAccounts());
        AccountInfo info = await client.GetAccountInfo();
        Assert.Equal("1 Demo", info.Users.Select(i => i.Id + " " + i.Name).Single());
        Assert.Equal("1 Clients", info.Cupboards.Select(i => i.Id + " " + i.Name).Single());
        Assert.Equal(new[] { "1 Facture", "2 Relevé" }, info.Types.Select(i => i.Id + " " + i.Name));

        client.Logout();
        Assert.False(client.IsConnected);
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task DocumentsAfterLastIdOnly()
    {
        string dir = StandIn.NewFolder();
        GedClient client = SampleUser();
        client.PathOutput = dir;
        client.GetTypeDocAlphaExpert();
        // The server returns only documents whose Id is above fromId, in ascending order. So only
        // documents after 3 are saved, and LastId is expected to be 8.
        await client.GetDocuments("3", dir);

        Assert.Equal(8, client.LastId);
        Assert.Equal(new[] { "releve MARTIN\n", "note DUPONT\n" }, Directory.GetFiles(dir).OrderBy(f => f).Select(File.ReadAllText));
    }

    [Fact]
    public async Task WrongPasswordStaysSignedOutAndTheDownloadLogsTheError()
    {
        GedClient client = SampleUser("wrong");
        await client.Login();
        Assert.False(client.IsConnected);

        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFile.txt");
        // The log is deleted first so the Contains check below only sees text from this run.
        File.Delete(log);
        // After a failed sign-in the server sets no cookie and answers 401. The download is
        // expected to log a "JSON - " error rather than throw.
        await client.GetDocuments("0", StandIn.NewFolder());
        Assert.False(client.IsConnected);
        Assert.Contains("JSON - ", File.ReadAllText(log));
    }
}

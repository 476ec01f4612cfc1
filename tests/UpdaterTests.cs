using System.IO;
using System.IO.Compression;
using Ged.WindowsService.GUI;
using Xunit;

public class UpdaterTests
{
    static string Serve(string zipName, params string[] entries)
    {
        string zip = Path.Combine(StandIn.Files, zipName);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string entry in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    writer.Write(entry.EndsWith("/") ? "" : "mise à jour");
        string dir = StandIn.Install(zipName);
        // The settings start at their defaults, and the tests expect LastUpdate to stay null until
        // an update succeeds.
        parametres.WriteToXmlFile(Path.Combine(dir, "RENDATO.settings.txt"), new parametres());
        return dir;
    }

    static parametres Update(string dir)
    {
        // The exit result is ignored, so an updater that hangs only costs the 60-second wait.
        StandIn.Start(dir, "mono", "Ged.Updater.exe").WaitForExit(60000);
        return parametres.ReadFromXmlFile<parametres>(Path.Combine(dir, "RENDATO.settings.txt"));
    }

    [Fact]
    public void NewerZipIsUnpackedBesideTheExeOnceWithItsFolders()
    {
        string dir = Serve("Update.zip", "Doc/", "Doc/LisezMoi.txt"), unpacked = Path.Combine(dir, "Doc", "LisezMoi.txt");
        var lastUpdate = Update(dir).LastUpdate;
        Assert.Equal("mise à jour", File.ReadAllText(unpacked));
        Assert.NotNull(lastUpdate);

        File.Delete(unpacked);
        Assert.Equal(lastUpdate, Update(dir).LastUpdate);
        Assert.False(File.Exists(unpacked));
        Assert.Contains("Trying to start service", StandIn.Log(dir));
    }

    [Fact]
    public void EntryOutsideTheFolderIsRefusedAndLogged()
    {
        // A random name keeps a file from an earlier run from hiding a refusal.
        string entry = "../" + Path.GetRandomFileName(), dir = Serve("Bad.zip", entry);
        Assert.Null(Update(dir).LastUpdate);
        Assert.False(File.Exists(Path.Combine(dir, entry)));
        Assert.Contains("Error : Entry is outside the target directory: " + entry, StandIn.Log(dir));
    }
}

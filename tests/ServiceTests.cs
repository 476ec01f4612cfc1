/*
 * Tests the Windows service both as a separate mono-service process and in-process. The first test
 * prepares a copied install folder, settings, a types file and two anomaly files. It then runs the
 * service until the old anomaly is gone and checks the saved documents, the stored LastId and the
 * log. The other tests reach private members through reflection: one exercises the hourly update
 * check, the other checks ServiceHelper when no service manager is present.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ged.WindowsService;
using Ged.WindowsService.GUI;
using Ged.WindowsServiceHelper;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void FirstTickSavesTheNewDocumentsAndLastIdAndPurgesOldAnomalies()
    {
        string dir = StandIn.Install(""), output = StandIn.NewFolder();
        parametres.WriteToXmlFile(Path.Combine(dir, "RENDATO.settings.txt"), new parametres
        {
            login = "demo@example.com", password = "demo", account = "CABINET", pathOutput = output, outputFormat = "yyyyMMddHHmmss"
        });
        File.WriteAllText(Path.Combine(output, "AlphaExpert.Types.xml"),
            "<types><type id=\"12\">RendaTo Mobile</type><type id=\"7\">RendaTo Outlook</type></types>");
        string oldAnomalie = Path.Combine(output, "Anomalie.old.txt"), newAnomalie = Path.Combine(output, "Anomalie.new.txt");
        File.WriteAllText(oldAnomalie, "");
        // Backdated two hours so the purge treats it as old. The new anomaly keeps the current
        // time and must survive.
        File.SetLastWriteTime(oldAnomalie, DateTime.Now.AddHours(-2));
        File.WriteAllText(newAnomalie, "");

        using (Process service = StandIn.Start(dir, "mono-service", "--no-daemon -l:service.lock Ged.WindowsService.exe"))
        {
            // Polls for up to 120 seconds, using the old anomaly's deletion as the sign that the
            // first tick ran. The service does not exit on its own, so it is killed.
            for (int i = 0; i < 120 && File.Exists(oldAnomalie); i++)
                Thread.Sleep(1000);
            service.Kill();
        }

        Assert.Equal(8, parametres.ReadFromXmlFile<parametres>(Path.Combine(dir, "RENDATO.settings.txt")).LastId);
        Assert.False(File.Exists(oldAnomalie));
        Assert.True(File.Exists(newAnomalie));
        string[] saved = Directory.GetFiles(output, "AlphaExp.*").OrderBy(f => f).ToArray();
        Assert.Equal(3, saved.Length);
        string docs = Path.Combine(StandIn.Root, "stubs", "sample", "docs");
        // Name pattern: 14 digits, then the user name, the type code and the extension. The codes
        // 12 and 7 come from the types file above, and 99 is the fallback when no type matches.
        Assert.Matches(@"AlphaExp\.\d{12}01\.DUPONT\.12\.pdf$", saved[0]);
        Assert.Equal(File.ReadAllText(Path.Combine(docs, "facture.pdf")), File.ReadAllText(saved[0]));
        Assert.Matches(@"AlphaExp\.\d{12}02\.MARTINFILS\.7\.txt$", saved[1]);
        Assert.Equal(File.ReadAllText(Path.Combine(docs, "releve.txt")), File.ReadAllText(saved[1]));
        Assert.Matches(@"AlphaExp\.\d{12}03\.DUPONT\.99\.txt$", saved[2]);
        Assert.Contains("Service starting", StandIn.Log(dir));
    }

    [Fact]
    public void AfterAnHourTheTickStartsTheUpdaterFromTheServiceFolder()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFile.txt");
        File.Delete(log);
        // Moves the private dateStart two hours back so CheckUpdate sees that more than an hour
        // has passed.
        typeof(ServiceGed).GetField("dateStart", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddHours(-2));
        var checkUpdate = typeof(ServiceGed).GetMethod("CheckUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.True((bool)checkUpdate.Invoke(new ServiceGed(), null));

        // Waits up to 30 seconds for the launched updater to write to the same LogFile.txt before
        // checking for the stop line.
        for (int i = 0; i < 30 && !(File.Exists(log) && File.ReadAllText(log).Contains("Trying to start service")); i++)
            Thread.Sleep(1000);
        Assert.Contains("Trying to stop service", File.ReadAllText(log));
    }

    [Fact]
    public void HelperControlsTheServiceByItsNameAndAnswersFalseWithoutAManager()
    {
        // ServiceHelper's private name must match ServiceGed's, or it would control a different
        // service.
        Assert.Equal(new ServiceGed().ServiceName, typeof(ServiceHelper).GetField("serviceName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        Assert.False(ServiceHelper.StartService(100));
        Assert.False(ServiceHelper.StopService(100));
        Assert.Equal("Service introuvable", ServiceHelper.ServiceStatus());
    }
}

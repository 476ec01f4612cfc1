using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The service test and the updater share the stand-in and the updater's temp zip: one test at a time.
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

/// <summary>
/// Starts the stand-in server of stubs/ once, in this process, on the sample data, at the baseurl of the
/// tests' App.config; the update zips are served from Files.
/// </summary>
static class StandIn
{
    public static readonly string Url = ConfigurationManager.AppSettings["baseurl"];
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Files = NewFolder();

    static StandIn()
    {
        while (!File.Exists(Path.Combine(Root, "Ged.slnx")))
            Root = Path.GetDirectoryName(Root);
        string[] args = { Path.Combine(Root, "stubs", "sample", "data.json"), Files, Url };
        new Thread(() => Ged.Stub.Program.Main(args)) { IsBackground = true }.Start();
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", new Uri(Url).Port).Close(); break; }
            catch (SocketException) when (i < 50) { Thread.Sleep(100); }
        }
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>A copy of the install folder whose .exe.config files point at the stand-in.</summary>
    public static string Install(string updatePath)
    {
        string dir = NewFolder();
        foreach (string file in Directory.GetFiles(Path.Combine(Root, "bin"), "*.*"))
            if (file.EndsWith(".exe") || file.EndsWith(".dll"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(dir, "Ged.WindowsService.exe.config"), Config("baseurl", Url));
        File.WriteAllText(Path.Combine(dir, "Ged.Updater.exe.config"), Config("updateUrl", Url + updatePath));
        return dir;
    }

    static string Config(string key, string value) =>
        $"<configuration><appSettings><add key=\"{key}\" value=\"{value}\" /></appSettings></configuration>";

    public static Process Start(string dir, string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false });

    public static string Log(string dir) => File.ReadAllText(Path.Combine(dir, "LogFile.txt"));
}

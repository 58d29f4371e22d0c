using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NexusRename;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The tests that start MainForm; the stand-in server they share stops after them.</summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppCollection>, IDisposable
{
    public void Dispose() { App.Stop(); }
}

/// <summary>
/// Starts MainForm as Program does, with settings in a temporary folder and the API pointed at
/// stubs/tvmaze.py on a free loopback port, and reaches its private members.
/// </summary>
static class App
{
    public static readonly string Data = Folder("nexus-data");
    public static string Settings { get { return Path.Combine(Data, "NexusRename", "settings.json"); } }
    static readonly Lazy<string> api = new Lazy<string>(StartApi);
    static Process server;
    public static void Stop() { if (server != null && !server.HasExited) server.Kill(); }
    public static MainForm Form()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("NEXUSRENAME_API", api.Value);
        return new MainForm();
    }
    public static string Folder(string prefix)
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"))).FullName;
    }
    public static string Stubs
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "tvmaze.py"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }
    }
    static string StartApi()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "tvmaze.py") + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
        server.ErrorDataReceived += delegate { }; server.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return "http://127.0.0.1:" + port; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("The TVmaze stand-in did not start.");
    }
    /// <summary>Makes an .mkv with mkvmerge from one VP8 key frame of the given size, in IVF.</summary>
    public static string Video(string folder, string name, int width, int height, params string[] options)
    {
        string ivf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ivf"), output = Path.Combine(folder, name);
        using (var writer = new BinaryWriter(File.Create(ivf)))
        {
            writer.Write("DKIF".ToCharArray()); writer.Write((short)0); writer.Write((short)32); writer.Write("VP80".ToCharArray());
            writer.Write((short)width); writer.Write((short)height); writer.Write(30); writer.Write(1); writer.Write(1); writer.Write(0);
            writer.Write(26); writer.Write(0L);
            writer.Write(new byte[] { 0x10, 0, 0, 0x9d, 0x01, 0x2a }); writer.Write((short)width); writer.Write((short)height); writer.Write(new byte[16]);
        }
        Core.Run("mkvmerge", new[] { "-q", "-o", output }.Concat(options).Concat(new[] { ivf }).ToArray());
        File.Delete(ivf);
        return output;
    }
    /// <summary>
    /// Runs a job as its button does (Apply or Undo), pressing the primary button of each
    /// AppDialog it shows, and returns the dialogs' texts.
    /// </summary>
    public static List<string> Press(MainForm form, string job)
    {
        var said = new List<string>(); var seen = new HashSet<AppDialog>();
        using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                foreach (var dialog in Application.OpenForms.OfType<AppDialog>().Where(x => x.Visible && seen.Add(x)).ToList()) { said.Add(dialog.Body.Text); dialog.Primary.PerformClick(); }
            };
            timer.Start();
            var task = (Task)Call(form, job);
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        }
        return said;
    }
    public static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }
    public static object Call(object target, string name, params object[] args)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (method == null) continue;
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
        throw new MissingMethodException(name);
    }
}

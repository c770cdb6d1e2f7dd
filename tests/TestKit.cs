using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared helpers: message pump, control lookup, private members, message boxes, stand-in servers.</summary>
static class Kit
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Kit).Assembly.CodeBase).LocalPath), "../../../.."));

    // No test reaches the program's built-in outside addresses: until a fixture points a setting at
    // its stand-in, it points at a closed port on this machine.
    static Kit()
    {
        foreach (string v in new[] { "JND28_ACCOUNT_URL", "JND28_UPDATE_URL", "JND28_ROLLBACK_URL", "JND28_HISTORY_URL" })
            if (Environment.GetEnvironmentVariable(v) == null) Environment.SetEnvironmentVariable(v, "http://127.0.0.1:9/closed");
        // The account watchdog never starts by itself (StartWatchdog sees a timer); tests call WdogTick.
        Set(typeof(PkHub), "_wdog", new System.Threading.Timer(_ => { }));
    }

    /// <summary>Stops a window's own timers, which outlive Dispose; tests call the ticks they need.</summary>
    public static void StopTimers(Form f)
    {
        foreach (var fi in f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.FieldType == typeof(System.Windows.Forms.Timer)))
            ((System.Windows.Forms.Timer)fi.GetValue(f))?.Stop();
    }

    /// <summary>Pumps the UI until cond holds; fails after ms.</summary>
    public static void Until(Func<bool> cond, int ms = 15000, string what = "condition")
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Get<T>(object o, string field)
    {
        var t = o is Type ? (Type)o : o.GetType();
        return (T)t.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(o is Type ? null : o);
    }
    public static void Set(object o, string field, object v)
    {
        var t = o is Type ? (Type)o : o.GetType();
        t.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).SetValue(o is Type ? null : o, v);
    }
    public static object Call(object o, string method, params object[] args)
    {
        var t = o is Type ? (Type)o : o.GetType();
        return t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(o is Type ? null : o, args);
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }
    public static T Find<T>(Control root, string text) where T : Control { return All(root).OfType<T>().First(c => c.Text.Split('\r')[0] == text); }
    public static void Click(Control root, string text) { Find<Button>(root, text).PerformClick(); }

    /// <summary>Texts of the message boxes that popped up since the last call; each is closed at once.</summary>
    public static readonly List<string> Boxes = new List<string>();
    static System.Windows.Forms.Timer _boxTimer;
    public static void CloseBoxes()
    {
        if (_boxTimer != null) return;
        _boxTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _boxTimer.Tick += delegate
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.GetType().Name == "MessageBoxForm") { lock (Boxes) Boxes.Add(f.Text + "|" + Get<string>(f, "msgbox_text")); f.Close(); }
        };
        _boxTimer.Start();
    }
    public static bool BoxSaid(string part) { lock (Boxes) return Boxes.Any(b => b.Contains(part)); }

    public static void CleanBaseDir()
    {
        Directory.CreateDirectory(Cfg.BaseDir);
        foreach (string f in Directory.GetFiles(Cfg.BaseDir)) File.Delete(f);
    }

    public static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
        int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    /// <summary>Starts a stand-in server from stubs/ (python3, standard library) and waits for its ready line.</summary>
    public static Process Stub(string script, string args)
    {
        var psi = new ProcessStartInfo("python3", "-u \"" + Path.Combine(Root, "stubs", script) + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var p = Process.Start(psi);
        string line = p.StandardOutput.ReadLine();
        if (line == null || !line.Contains("ready")) throw new Exception(script + " did not start: " + p.StandardError.ReadToEnd());
        return p;
    }
    public static void Stop(Process p) { try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { } }
}

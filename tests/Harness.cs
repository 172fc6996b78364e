using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Tests;

/// <summary>Where the built host, ApiServer and plugins are, and a fresh temporary folder for each run.</summary>
public static class Build
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Output goes to bin/&lt;Config&gt;/net10.0/, so the parent of the base directory names the
    /// configuration, e.g. "Debug".
    /// </summary>
    public static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "vhmods.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string Exe(string project) => Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll");

    public static string Temp()
    {
        // Eight hex digits of a new GUID keep the path short while separating parallel runs.
        var dir = Path.Combine(Path.GetTempPath(), "vhmods-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the caller can bind that
        // port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool WaitFor(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        // The condition is checked before the timeout, so a condition that turns true at the last
        // poll still counts. Polls are 100 ms apart.
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}

/// <summary>A process whose output lines are kept with the time each arrived.</summary>
public class Proc : IDisposable
{
    private readonly Process _p;
    private readonly List<(DateTime at, string line)> _lines = new();
    private readonly List<Thread> _readers = new();

    public Proc(string dll, string args, string cwd)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd,
        };
        _p = Process.Start(psi)!;
        // own threads, not the pool's: the parallel tests' waits must not keep a game blocked on its output
        foreach (var reader in new[] { _p.StandardOutput, _p.StandardError })
        {
            // Both reader threads append and tests read at the same time, so every access to
            // _lines takes the lock.
            var t = new Thread(() => { string l; while ((l = reader.ReadLine()) != null) lock (_lines) _lines.Add((DateTime.UtcNow, l)); }) { IsBackground = true };
            t.Start();
            _readers.Add(t);
        }
    }

    /// <summary>
    /// A copy is returned so callers can enumerate without holding the lock.
    /// </summary>
    public List<(DateTime at, string line)> Lines { get { lock (_lines) return _lines.ToList(); } }
    public string Output => string.Join("\n", Lines.Select(l => l.line));
    /// <summary>
    /// First throws if no line contains the text yet.
    /// </summary>
    public DateTime When(string text) => Lines.First(l => l.line.Contains(text)).at;
    public bool WaitForLine(string text, double seconds = 30) => Build.WaitFor(() => Output.Contains(text), seconds);

    public void Send(params string[] commands)
    {
        foreach (var c in commands) _p.StandardInput.WriteLine(c);
        _p.StandardInput.Flush();
    }

    /// <summary>Ends the input (the game quits at its end) and waits for the exit.</summary>
    public string Finish(double seconds = 60)
    {
        // Closing standard input ends the host's command reader. The host quits once the queued
        // commands have run.
        _p.StandardInput.Close();
        if (!_p.WaitForExit(TimeSpan.FromSeconds(seconds))) _p.Kill(true);
        // After a kill, this waits until the process has really exited.
        _p.WaitForExit();
        // Each reader gets up to 5 s to drain the pipes, so the final lines are in Output.
        _readers.ForEach(t => t.Join(5000));
        return Output;
    }

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill(true);
        _p.Dispose();
    }
}

/// <summary>The ApiServer stand-in on a free port, its bodies in a temporary folder.</summary>
public class Api : IDisposable
{
    public readonly int Port = Build.FreePort();
    public readonly string Bodies = Build.Temp();
    public readonly Proc Proc;

    public Api(string token = null)
    {
        Proc = new Proc(Build.Exe("ApiServer"), $"--port {Port} --bodies {Bodies}" + (token != null ? $" --token {token}" : ""), Bodies);
        // The result is not checked: after 30 s the constructor returns whether or not the server
        // is listening.
        Proc.WaitForLine("listening");
    }

    public string Url => $"http://127.0.0.1:{Port}";
    /// <summary>
    /// Each request line of the ApiServer starts with its method. The tests look for "auth=" and
    /// "steam=" in these lines.
    /// </summary>
    public List<string> Requests => Proc.Lines.Select(l => l.line).Where(l => l.StartsWith("POST ") || l.StartsWith("GET ")).ToList();

    /// <summary>The JSON bodies received on that path, in order.</summary>
    public List<JsonElement> Received(string path) => Directory.GetFiles(Bodies, "*.json").OrderBy(f => f)
        .Where(f => Path.GetFileName(f).EndsWith(path.Replace('/', '_') + ".json"))
        .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement).ToList();

    public void Dispose() => Proc.Dispose();
}

/// <summary>A game run by the host stand-in: its own BepInEx folder, a plugin folder with the named DLLs, config files.</summary>
public class Game : IDisposable
{
    public readonly string Dir = Build.Temp();
    public Proc Proc;

    public Game(string[] plugins, Dictionary<string, string> configs = null)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "plugins"));
        foreach (var p in plugins) File.Copy(Path.Combine(Build.Root, "plugins", p + ".dll"), Path.Combine(Dir, "BepInEx", "plugins", p + ".dll"));
        foreach (var c in configs ?? new()) File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", c.Key), c.Value);
    }

    public Game Start(string args)
    {
        // The host places its saves folder next to the given BepInEx folder, so saves go to
        // Dir/saves. StatsRun puts a save there before starting.
        Proc = new Proc(Build.Exe("ValheimHost"), $"--bepinex {Path.Combine(Dir, "BepInEx")} {args}", Dir);
        return this;
    }

    public void Dispose() => Proc?.Dispose();
}

/*
 * Each Rig owns one update-server process and two temp folders: the constructor starts the server
 * on a free port and fills Env, Run starts the program with Env, Out reads the JSON it writes, and
 * Dispose kills the server and deletes the folders. Paths to the built programs come from Root and
 * Config, both found from where the test assembly runs. Tests use one rig through a using block,
 * so every Run goes to that rig's own server and folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SolviNo.Tests;

// Runs the built SolviNo.exe under mono as a user does (DISPLAY from the xvfb-run around the tests),
// against the stand-in update server on a free loopback port serving the built Setup stand-in. Each rig
// has its own TMPDIR and XDG_DATA_HOME and stops its server when disposed.
internal sealed class Rig : IDisposable {
    /// <summary>
    /// The nearest folder up from the test binaries that holds SolviNo.sln.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    // The tests are built to bin/<configuration>/net10.0/, as are the programs they run.
    private static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// The file the server hashes and serves, and that tests compare downloads with.
    /// </summary>
    public static readonly string SetupExe = Path.Combine(Root, "stubs", "Setup", "bin", Config, "net48", "Setup.exe");

    private readonly Process _server;
    private readonly StringBuilder _serverOut = new();
    /// <summary>
    /// New folders per rig, so rigs share no cache, install folder or log.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("solvino-tmp").FullName;
    private readonly string _data = Directory.CreateTempSubdirectory("solvino-data").FullName;

    public Dictionary<string, string> Env { get; } = new();
    /// <summary>
    /// Under _temp because TMPDIR points there for the program.
    /// </summary>
    public string CacheDir => Path.Combine(_temp, "EVNEREX_SetupCache");
    /// <summary>
    /// Where Setup installs, since XDG_DATA_HOME points at _data for the program.
    /// </summary>
    public string AppDir => Path.Combine(_data, "Programs", "EVNEREX");
    /// <summary>
    /// Empty string until Setup has written the log.
    /// </summary>
    public string Log => File.Exists(Path.Combine(AppDir, "install.log")) ? File.ReadAllText(Path.Combine(AppDir, "install.log")) : "";
    /// <summary>
    /// Locked because the output handlers append from other threads.
    /// </summary>
    public string ServerOutput { get { lock (_serverOut) return _serverOut.ToString(); } }

    public Rig(string version = "1.2.0") {
        // Port 0 makes the OS choose a free port; the listener is stopped again so the server can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string server = Path.Combine(Root, "stubs", "UpdateServer", "bin", Config, "net10.0", "UpdateServer.dll");
        _server = Start("dotnet", new[] { server, "--setup", SetupExe, "--version", version, "--urls", $"http://127.0.0.1:{port}" }, new Dictionary<string, string>(), _serverOut);
        // Queries before the server's startup line would fail, so this waits up to 30 s for it.
        Assert.True(WaitFor(() => ServerOutput.Contains("Now listening on"), 30), "update server did not start: " + ServerOutput);
        Env["TMPDIR"] = _temp;
        Env["XDG_DATA_HOME"] = _data;
        Env["LANG"] = "C.UTF-8";
        // The program takes its manifest address from this variable.
        Env["EVNEREX_BOOTSTRAP_MANIFEST_URL"] = $"http://127.0.0.1:{port}/v1/update/win";
        Env["EVNEREX_BOOTSTRAP_DRYRUN_OUT"] = Path.Combine(_temp, "out.json");
    }

    // Runs SolviNo.exe with the given flags and returns its exit code.
    public int Run(params string[] args) {
        // The net48 build, run under mono with the rig's Env.
        string exe = Path.Combine(Root, "src", "bin", Config, "net48", "SolviNo.exe");
        using var p = Start("mono", new[] { exe }.Concat(args), Env);
        // Kill(true) also ends child processes, then a timeout is thrown instead of returning an
        // exit code.
        if (!p.WaitForExit(60_000)) {
            p.Kill(true);
            throw new TimeoutException("SolviNo.exe did not exit within 60 s");
        }
        return p.ExitCode;
    }

    // The JSON that SolviNo wrote to EVNEREX_BOOTSTRAP_DRYRUN_OUT.
    public JsonElement Out() => JsonDocument.Parse(File.ReadAllText(Env["EVNEREX_BOOTSTRAP_DRYRUN_OUT"])).RootElement;

    /// <summary>
    /// Polls every 100 ms: true as soon as done returns true, false once more than the given
    /// seconds have passed, so 2 s gives about 20 checks.
    /// </summary>
    public static bool WaitFor(Func<bool> done, double seconds) {
        var sw = Stopwatch.StartNew();
        while (!done()) {
            if (sw.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    public void Dispose() {
        // An InvalidOperationException from Kill is ignored so disposal goes on.
        try { _server.Kill(true); } catch (InvalidOperationException) { }
        _server.Dispose();
        foreach (string dir in new[] { _temp, _data }) {
            // An IOException is ignored so an undeletable folder can't fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// ArgumentList passes each argument unquoted and unsplit, and env entries overwrite inherited
    /// variables. Both streams are read even without a sink, so the child never blocks on a full
    /// redirected pipe.
    /// </summary>
    private static Process Start(string file, IEnumerable<string> args, Dictionary<string, string> env, StringBuilder? sink = null) {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        var p = Process.Start(psi)!;
        if (sink != null) {
            // The same handler takes both streams; at end of stream e.Data is null and an empty
            // line is added.
            DataReceivedEventHandler keep = (_, e) => { lock (sink) sink.AppendLine(e.Data); };
            p.OutputDataReceived += keep;
            p.ErrorDataReceived += keep;
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>
    /// Trimming the trailing separator makes GetDirectoryName return the parent, so
    /// "/r/tests/bin/Debug/net10.0/" steps to "/r/tests/bin/Debug".
    /// </summary>
    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "SolviNo.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!);
}

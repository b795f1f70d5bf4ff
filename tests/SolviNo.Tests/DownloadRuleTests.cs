/*
 * Each test builds a fresh rig, seeds the cache folder or the install path to set up one case,
 * runs the program once and checks the exit code, the JSON result and the files left behind. Part
 * must run before Run, and it uses the file name the program gives version 1.2.0, the rig's
 * default.
 */
namespace SolviNo.Tests;

// The cache, resume and verification rules the jobs rest on, and the installer's own failure.
public class DownloadRuleTests {
    /// <summary>
    /// Read once for every test, as the bytes a finished download must equal.
    /// </summary>
    private static readonly byte[] Installer = File.ReadAllBytes(Rig.SetupExe);

    private static string Part(Rig rig, byte[] bytes) {
        Directory.CreateDirectory(rig.CacheDir);
        string part = Path.Combine(rig.CacheDir, "EVNEREX-1.2.0-win-x64-setup.exe.part");
        File.WriteAllBytes(part, bytes);
        return part;
    }

    [Fact]
    public void PartFile_WithTheFirstBytes_IsResumedWithARangeRequest() {
        using var rig = new Rig();
        // A correct 1000-byte prefix, so the download carries on from offset 1000; the server's
        // log line with status 206 (Partial Content) shows that a Range request was sent.
        Part(rig, Installer[..1000]);
        Assert.Equal(0, rig.Run("--dry-run"));
        Assert.Equal(Installer, File.ReadAllBytes(rig.Out().GetProperty("file").GetString()!));
        Assert.True(Rig.WaitFor(() => rig.ServerOutput.Contains("/downloads/setup.exe - 206"), 5), rig.ServerOutput);
    }

    [Fact]
    public void PartFile_WithWrongBytes_FailsTheSha256Check_AndIsDeleted() {
        using var rig = new Rig();
        // 1000 zero bytes can't begin the real installer, so the whole file's hash misses, the run
        // exits 1 and the .part file is removed.
        string part = Part(rig, new byte[1000]);
        Assert.Equal(1, rig.Run("--dry-run"));
        Assert.Equal("SHA256 verification failed. Please retry.", rig.Out().GetProperty("error").GetString());
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void CachedInstaller_OfTheRightSizeButWrongContent_IsFetchedAgain() {
        using var rig = new Rig();
        Directory.CreateDirectory(rig.CacheDir);
        string cached = Path.Combine(rig.CacheDir, "EVNEREX-1.2.0-win-x64-setup.exe");
        // All zeros at the installer's exact length, so matching size alone must not count as a
        // valid cache.
        File.WriteAllBytes(cached, new byte[Installer.Length]);
        Assert.Equal(0, rig.Run("--dry-run"));
        Assert.Equal(Installer, File.ReadAllBytes(cached));
    }

    [Fact]
    public void InstallerThatCannotInstall_FailsWithItsExitCode() {
        using var rig = new Rig();
        // A file where the install folder should be.
        Directory.CreateDirectory(Path.GetDirectoryName(rig.AppDir)!);
        // Setup's Directory.CreateDirectory fails on this file, so Setup exits 1 and the program
        // reports that code.
        File.WriteAllText(rig.AppDir, "");
        Assert.Equal(1, rig.Run("/S"));
        Assert.Equal("Installation did not finish (exit code 1).", rig.Out().GetProperty("error").GetString());
    }
}

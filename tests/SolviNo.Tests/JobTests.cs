/*
 * Each test starts a fresh rig, runs the program with the flags of one job, then judges it by
 * install.log, the cache folder or the dry-run JSON. Setup appends its flag to install.log when it
 * installs and "launched" when it runs as the installed app, so the log's lines show which flag
 * the installer got and whether the app was started afterwards.
 */
namespace SolviNo.Tests;

// One test a job, run the way a user runs SolviNo.
public class JobTests {
    [Fact]
    public void WindowInstall_RunsInstallerWithP_DeletesIt_AndStartsTheApp() {
        using var rig = new Rig();
        Assert.Equal(0, rig.Run());
        // The app can start after the program has exited, so this polls for up to 20 s; the exact
        // log then proves one /P install followed by one start.
        Assert.True(Rig.WaitFor(() => rig.Log.Contains("launched"), 20), "log: " + rig.Log);
        Assert.Equal("/P\nlaunched\n", rig.Log);
        // An empty cache shows that the installer was deleted after installing.
        Assert.Empty(Directory.GetFiles(rig.CacheDir));
    }

    [Fact]
    public void SilentInstall_RunsInstallerWithS_AndDoesNotStartTheApp() {
        using var rig = new Rig();
        Assert.Equal(0, rig.Run("--SILENT"));
        // A false result after 2 s means no launch line appeared in that time.
        Assert.False(Rig.WaitFor(() => rig.Log.Contains("launched"), 2));
        Assert.Equal("/S\n", rig.Log);
    }

    [Fact]
    public void DryRun_KeepsTheVerifiedInstaller_UnderASafeName_AndInstallsNothing() {
        // A slash in the version: the file name turns it into '_' so the file stays in the cache
        // folder, while the JSON keeps the raw version.
        using var rig = new Rig("2.1/beta");
        Assert.Equal(0, rig.Run("--dry-run"));
        var result = rig.Out();
        string file = Path.Combine(rig.CacheDir, "EVNEREX-2.1_beta-win-x64-setup.exe");
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("2.1/beta", result.GetProperty("version").GetString());
        Assert.Equal(file, result.GetProperty("file").GetString());
        Assert.Equal(File.ReadAllBytes(Rig.SetupExe), File.ReadAllBytes(file));
        // With no install folder, Setup never ran.
        Assert.False(Directory.Exists(rig.AppDir));
    }

    // The setupUrl is on 127.0.0.1, the setting names localhost: neither a listed https host nor the
    // setting's own host. The zh culture takes every text from the zh side.
    [Theory]
    [InlineData("C.UTF-8", "Installer URL is not on an allowed official host")]
    [InlineData("zh_CN.UTF-8", "安装包下载地址不在官方域名白名单内")]
    public void SetupUrlOffTheAllowList_Fails_InTheUsersLanguage(string lang, string error) {
        using var rig = new Rig();
        rig.Env["LANG"] = lang;
        rig.Env["EVNEREX_BOOTSTRAP_MANIFEST_URL"] = rig.Env["EVNEREX_BOOTSTRAP_MANIFEST_URL"].Replace("127.0.0.1", "localhost");
        Assert.Equal(1, rig.Run("--dry-run"));
        Assert.False(rig.Out().GetProperty("ok").GetBoolean());
        Assert.Equal(error, rig.Out().GetProperty("error").GetString());
    }
}

/*
 * Runs the built launcher end to end, one fresh temporary copy per test, and fakes the Windows
 * version through the variables that the WMI stub reads. The architecture is faked through
 * PROCESSOR_ARCHITECTURE. The constructor copies build/ and stubs/ before each test, and Dispose
 * deletes the copy afterwards. Launch starts the launcher, optionally as nobody, and can answer
 * one message box by its exact title. It returns the exit code with everything written to stdout
 * and stderr, which the tests compare against exit codes 0 or 2 and the launcher's messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Each test starts the built launcher with stubs/start, as a user does, from its own copy of build/ and
// stubs/ in a folder that anyone may read, which is also the working directory that stands for System32.
public class LauncherTests : IDisposable {
    const string Unfinished = "小驰安装未完成";
    /// <summary>
    /// With the usual bin/&lt;configuration&gt;/&lt;framework&gt;/ output folder, five levels up
    /// from tests/WellaLix.Tests lands on the folder that holds build/ and stubs/.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// A new GUID folder per instance keeps tests that alter or delete files from disturbing each
    /// other.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string package, launch;

    public LauncherTests() {
        package = Path.Combine(work, "build/package");
        launch = Path.Combine(work, "stubs/start");
        Directory.CreateDirectory(work);
        // Waiting for cp makes sure the copy is complete before the test starts; its exit code is
        // not checked.
        Process.Start("cp", new[] { "-r", Path.Combine(Root, "build"), Path.Combine(Root, "stubs"), work }).WaitForExit();
    }

    public void Dispose() { Directory.Delete(work, true); }

    (int Code, string Out, string Err) Launch(string args, string version = "10.0.19045", string servicePack = "0",
                                              string architecture = "AMD64", string box = null, bool asNobody = false) {
        // Under asNobody, setpriv runs the launcher with nobody's user and group and no
        // supplementary groups, so the launcher's path becomes an argument.
        var start = new ProcessStartInfo(asNobody ? "setpriv" : launch) {
            WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true
        };
        if (asNobody)
            foreach (var arg in new[] { "--reuid=nobody", "--regid=nogroup", "--clear-groups", launch })
                start.ArgumentList.Add(arg);
        // The switch goes in as a single argument; null starts the launcher with no switch at all.
        if (args != null) start.ArgumentList.Add(args);
        start.Environment["PROCESSOR_ARCHITECTURE"] = architecture;
        // A null version leaves both WMI variables unset, which is how the tests simulate a system
        // version that cannot be read.
        if (version != null) {
            start.Environment["Win32_OperatingSystem_Version"] = version;
            start.Environment["Win32_OperatingSystem_ServicePackMajorVersion"] = servicePack;
        }
        using var launcher = Process.Start(start);
        // Both streams are drained in the background before any waiting, so a full pipe cannot
        // stall the launcher while a box is open.
        var output = launcher.StandardOutput.ReadToEndAsync();
        var error = launcher.StandardError.ReadToEndAsync();
        if (box != null) {
            // Mono writes the UTF-8 title into the Latin-1 WM_NAME that xdotool matches.
            var title = string.Concat(Encoding.UTF8.GetBytes(box).Select(b => (char)b));
            // xdotool waits for a visible window whose whole name matches, focuses it and presses
            // Return; after 60 seconds timeout ends it with a nonzero code.
            using var dismiss = Process.Start("timeout", new[] { "60", "xdotool", "search", "--sync", "--onlyvisible", "--name", "^" + title + "$", "windowfocus", "--sync", "key", "Return" });
            dismiss.WaitForExit();
            // A zero exit code proves that the box appeared and was dismissed.
            Assert.Equal(0, dismiss.ExitCode);
        }
        // This fails the test instead of hanging if the launcher does not exit within 60 seconds.
        Assert.True(launcher.WaitForExit(60000));
        return (launcher.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void Verify_refuses_missing_and_altered_packages() {
        var (code, output, error) = Launch("--verify-bundled-prerequisites");
        // The fresh copy lacks this package, so the launcher names its path on stderr.
        Assert.Equal((2, ""), (code, output));
        Assert.Contains("prerequisites/Windows6.1-KB2999226-x64.msu", error);
        File.WriteAllText(Path.Combine(package, "prerequisites/Windows6.1-KB2999226-x64.msu"), "altered");
        // A present but altered file gets the checksum message instead of the missing-file one.
        Assert.Equal((2, "", "微软运行组件校验失败，请重新下载安装包。\n"), Launch("--verify-bundled-prerequisites"));
    }

    [Fact]
    public void Check_on_Windows10_needs_nothing() {
        Assert.Equal((0, "{\"prerequisites_required\":0,\"package_architecture\":\"AMD64\"}\n", ""), Launch("--prerequisite-check"));
    }

    [Theory]
    [InlineData("6.0.6002", "2", "AMD64", "需要 Windows 7 SP1 或更新系统。")]
    [InlineData("6.1.7600", "0", "AMD64", "请先安装微软 Windows 7 Service Pack 1，再运行本安装程序。")]
    [InlineData("10.0.19045", "0", "x86", "此安装包仅用于64位系统，请下载32位安装包。")]
    [InlineData(null, null, "AMD64", "无法读取 Windows 系统版本，尚未改动软件或数据。")]
    public void Check_refuses_what_the_package_does_not_serve(string version, string servicePack, string architecture, string message) {
        Assert.Equal((2, "", message + "\n"), Launch("--prerequisite-check", version, servicePack, architecture));
    }

    [Theory]
    [InlineData("6.1.7601", "Windows6.1-KB3063858-x64.msu")]
    [InlineData("6.2.9200", "Windows8-RT-KB2999226-x64.msu")]
    [InlineData("6.3.9600", "Windows8.1-KB2999226-x64.msu")]
    public void Check_wants_the_updates_that_Windows_lacks(string version, string update) {
        // Service pack 1 makes 6.1.7601 count as Windows 7 SP1, so only the update is wanted.
        var (code, output, error) = Launch("--prerequisite-check", version, "1");
        Assert.Equal((2, ""), (code, output));
        Assert.Contains("prerequisites/" + update, error);
    }

    [Fact]
    public void Check_wants_no_KB2999226_where_ucrtbase_is() {
        // Only the file's presence in the working directory matters, since it stands for System32.
        File.WriteAllText(Path.Combine(work, "ucrtbase.dll"), "");
        Assert.Equal(0, Launch("--prerequisite-check", "6.3.9600").Code);
    }

    [Fact]
    public void Install_needs_the_administrator() {
        // Run as the test's own user it succeeds silently, while as nobody it shows the Unfinished
        // box and exits with 2.
        Assert.Equal((0, "", ""), Launch("--install-prerequisites"));
        Assert.Equal(2, Launch("--install-prerequisites", box: Unfinished, asNobody: true).Code);
    }

    [Fact]
    public void Launch_starts_the_client_in_the_package_folder() {
        Assert.Equal(0, Launch(null).Code);
        var record = Path.Combine(package, "client-started.txt");
        // The record may still be written after the launcher exits, so the test polls for up to
        // 100 × 100 ms, which is 10 seconds.
        for (int i = 0; i < 100 && !(File.Exists(record) && new FileInfo(record).Length > 0); i++) Thread.Sleep(100);
        // The empty text after "with:" shows that the client got no arguments.
        Assert.Equal("started in " + package + " with: \n", File.ReadAllText(record));
    }

    [Theory]
    [InlineData("Evdarix-client.exe", null)]
    [InlineData("_internal", null)]
    [InlineData(null, "--unknown")]
    public void Launch_refuses_an_incomplete_package_or_an_unknown_switch(string removed, string args) {
        if (removed != null) Process.Start("rm", new[] { "-r", Path.Combine(package, removed) }).WaitForExit();
        // Every case must show the Unfinished box, because Launch fails when xdotool finds none.
        Assert.Equal(2, Launch(args, box: Unfinished).Code);
    }
}

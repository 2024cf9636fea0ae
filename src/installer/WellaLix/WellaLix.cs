/*
 * Checks whether a 64-bit Windows system still needs bundled update packages, checks each package
 * against a fixed SHA-256 table, installs them with wusa.exe in an elevated second run of the same
 * executable, and then starts the client from the same folder. Main picks the mode from a single
 * argument. Updates decides which packages apply, VerifiedUpdate opens and checks each one, and
 * InstallUpdates runs them. An exit code of 3010 passes from wusa through the elevated child to
 * the first process, which then asks for a manual restart instead of starting the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

internal static class LegacyPrerequisiteLauncher {
    private const string MainExe = "Evdarix-client.exe";
    private const string PackageArchitecture = "AMD64";
    /// <summary>
    /// Keys are the only file names VerifiedUpdate accepts. Values are lowercase hex SHA-256
    /// digests that are compared with the computed hash.
    /// </summary>
    private static readonly Dictionary<string, string> Hashes = new Dictionary<string, string> {
        { "Windows6.1-KB2999226-x64.msu", "0e35214f66a005ceccdf400609a66a2177bb7f79f1055ceb1863aa300abcb3b3" },
        { "Windows6.1-KB2999226-x86.msu", "44d2966d60cbb7cfc7538bf1ab4ac14c69247cf4a26a875a80fa71efaa5ca9a8" },
        { "Windows6.1-KB3063858-x64.msu", "6fec4e38cdcbdaa334937a2ef38bad6800e9c80cb513183451b4049e84479a85" },
        { "Windows6.1-KB3063858-x86.msu", "a95dda6b57b8012b0ada9543ba667f48a99de8fe93030a8fe8c9d5c2e5c038c1" },
        { "Windows8-RT-KB2999226-x64.msu", "30cf93bb05b42a996c8ac9fa071ade28b5e37df86b413b3f5e0a62d3e4fb32f4" },
        { "Windows8-RT-KB2999226-x86.msu", "44d70f0bc55dbf5efd85e2ce3dae9ceea976b6d4345550ba3f5ed46b149e52f4" },
        { "Windows8.1-KB2999226-x64.msu", "87f8a110309b57771ba8dc806c2b0d144aaca048a4ae24bffb82d1d47c1be448" },
        { "Windows8.1-KB2999226-x86.msu", "e3fb639694ac40f981fe38a64f5bf9d0494c5643a6a97a242a091d3f2471e83b" }
    };

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    private static string Root { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    /// <summary>
    /// True when a 64-bit process runs on an AMD64 system, or when a 32-bit process runs under
    /// WOW64, where PROCESSOR_ARCHITEW6432 holds the native architecture.
    /// </summary>
    private static bool Os64 {
        get {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == PackageArchitecture
                || Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == PackageArchitecture;
        }
    }
    private static bool Administrator {
        get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
    }

    /// <summary>
    /// Reads only the first Win32_OperatingSystem row. A null service pack value converts to 0, and
    /// a query with no rows throws.
    /// </summary>
    private static Version WindowsVersion(out int servicePack) {
        using (var searcher = new ManagementObjectSearcher("SELECT Version,ServicePackMajorVersion FROM Win32_OperatingSystem"))
        using (var result = searcher.Get())
        foreach (ManagementObject item in result) {
            using (item) {
                servicePack = Convert.ToInt32(item["ServicePackMajorVersion"]);
                return new Version(Convert.ToString(item["Version"]));
            }
        }
        throw new InvalidOperationException("无法读取 Windows 系统版本，尚未改动软件或数据。");
    }

    private static List<string> Updates() {
        int servicePack;
        var version = WindowsVersion(out servicePack);
        // Example: version 6.0 fails here. Version 6.1 goes on to the service-pack check. Version
        // 10.0 passes both checks, matches no package rule below and returns an empty list.
        if (version.Major < 6 || version.Major == 6 && version.Minor < 1) throw new InvalidOperationException("需要 Windows 7 SP1 或更新系统。");
        if (version.Major == 6 && version.Minor == 1 && servicePack < 1) throw new InvalidOperationException("请先安装微软 Windows 7 Service Pack 1，再运行本安装程序。");
        if (!Os64) throw new InvalidOperationException("此安装包仅用于64位系统，请下载32位安装包。");
        var architecture = Os64 ? "x64" : "x86";
        var wanted = new List<string>();
        var kernel32 = GetModuleHandle("kernel32.dll");
        // On 6.1 this package is wanted when the loaded kernel32 does not export AddDllDirectory;
        // the export is probed at runtime.
        if (version.Major == 6 && version.Minor == 1 && GetProcAddress(kernel32, "AddDllDirectory") == IntPtr.Zero) wanted.Add("Windows6.1-KB3063858-" + architecture + ".msu");
        // Any 6.x system without ucrtbase.dll in the system directory needs the package for its
        // version. For example, 6.3 maps to the Windows8.1 prefix, and a minor version outside 1
        // to 3 adds nothing.
        if (version.Major == 6 && !File.Exists(Path.Combine(Environment.SystemDirectory, "ucrtbase.dll"))) {
            string product = version.Minor == 1 ? "Windows6.1" : version.Minor == 2 ? "Windows8-RT" : version.Minor == 3 ? "Windows8.1" : null;
            if (product != null) wanted.Add(product + "-KB2999226-" + architecture + ".msu");
        }
        return wanted;
    }

    /// <summary>
    /// The stream is opened with FileShare.Read, so while it is held no other process can open the
    /// file for writing or deletion, and the bytes that were hashed stay on disk. The caller owns
    /// the returned stream and must dispose it. On a mismatch or any error the stream is disposed
    /// here before the exception is rethrown.
    /// </summary>
    private static FileStream VerifiedUpdate(string name) {
        string expected;
        if (!Hashes.TryGetValue(name, out expected)) throw new InvalidOperationException("缺少受信任的微软运行组件清单。");
        var path = Path.Combine(Path.Combine(Root, "prerequisites"), name);
        FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try {
            using (var sha = SHA256.Create()) {
                // BitConverter produces uppercase pairs separated by dashes, so the dashes are
                // removed and the text is lowercased to match the table format.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (actual != expected) throw new InvalidOperationException("微软运行组件校验失败，请重新下载安装包。");
            }
            // Hashing reads the stream to its end, so it is rewound for the caller.
            stream.Position = 0;
            return stream;
        } catch {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Packages run in list order. The first failing exit code throws, and any later packages are
    /// not attempted.
    /// </summary>
    private static int InstallUpdates(List<string> updates) {
        if (!Administrator) throw new InvalidOperationException("微软运行组件安装尚未获得 Windows 授权。");
        bool restart = false;
        foreach (var name in updates) {
            using (FileStream package = VerifiedUpdate(name)) {
                var windows = Environment.GetEnvironmentVariable("WINDIR");
                var nativeDirectory = Path.Combine(windows, "Sysnative");
                // From a 32-bit process, Sysnative reaches the native System32 past WOW64
                // redirection. When Sysnative does not exist, System32 is already the native
                // folder.
                var wusa = Path.Combine(Directory.Exists(nativeDirectory) ? nativeDirectory : Path.Combine(windows, "System32"), "wusa.exe");
                var start = new ProcessStartInfo(wusa, "\"" + package.Name + "\" /quiet /norestart") { UseShellExecute = false, CreateNoWindow = true };
                using (var update = Process.Start(start)) {
                    update.WaitForExit();
                    int code = update.ExitCode;
                    // 3010 is only recorded here, so the remaining packages still install. Exit
                    // codes 0 and 2359302 are both accepted without setting the flag.
                    if (code == 3010) restart = true;
                    else if (code != 0 && code != 2359302) throw new InvalidOperationException("微软运行组件安装失败，错误码：" + code + "。原有软件和数据保留。");
                }
            }
        }
        return restart ? 3010 : 0;
    }

    [STAThread]
    private static int Main(string[] args) {
        // A mode is chosen only by a single exact argument. Verify mode also counts as a check
        // mode, so its errors go to standard error instead of a dialog.
        var verifyOnly = args.Length == 1 && args[0] == "--verify-bundled-prerequisites";
        var checkPrerequisites = verifyOnly || args.Length == 1 && args[0] == "--prerequisite-check";
        try {
            if (verifyOnly) {
                // Checks every bundled package whatever the current system is, and prints the
                // table count, 8, when all of them pass.
                foreach (var item in Hashes.Keys)
                    using (VerifiedUpdate(item)) { }
                Console.WriteLine("{\"verified_bundled_prerequisites\":" + Hashes.Count + "}");
                return 0;
            }
            var updates = Updates();
            // Checking the packages before elevation makes a damaged bundle fail before the
            // administrator prompt appears.
            foreach (var name in updates)
                using (VerifiedUpdate(name)) { }
            if (checkPrerequisites) {
                Console.WriteLine("{\"prerequisites_required\":" + updates.Count + ",\"package_architecture\":\"" + PackageArchitecture + "\"}");
                return 0;
            }
            if (args.Length == 1 && args[0] == "--install-prerequisites") return InstallUpdates(updates);
            if (args.Length != 0) throw new InvalidOperationException("安装程序参数无效。");
            if (updates.Count > 0) {
                // Shell execution with the runas verb requests elevation. The child re-enters Main
                // with --install-prerequisites, and its exit code is read here.
                var afterElevation = new ProcessStartInfo(Path.Combine(Root, Path.GetFileName(Application.ExecutablePath)), "--install-prerequisites") {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var elevated = Process.Start(afterElevation)) {
                    elevated.WaitForExit();
                    if (elevated.ExitCode == 3010) {
                        MessageBox.Show("微软运行组件已安装。请保存工作并手动重启电脑，再打开安装程序。", "小驰安装");
                        return 3010;
                    }
                    if (elevated.ExitCode != 0) return elevated.ExitCode;
                }
                // Detecting again after a clean exit catches updates that have not taken effect
                // yet in this session.
                if (Updates().Count > 0) throw new InvalidOperationException("运行组件尚未生效，请保存工作后重启电脑。");
            }
            var app = Path.Combine(Root, MainExe);
            // The client starts only when both its executable and the _internal folder are present
            // beside this launcher.
            if (!File.Exists(app) || !Directory.Exists(Path.Combine(Root, "_internal"))) throw new InvalidOperationException("安装文件不完整，请完整解压后重试。");
            var start = new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Root };
            // The launcher does not wait for the client; it returns 0 once the process has
            // started.
            Process.Start(start);
            return 0;
        } catch (Exception error) {
            // Every exception caught here ends in exit code 2. Check modes report the message on
            // standard error, and the other modes show it in a warning dialog.
            if (checkPrerequisites) Console.Error.WriteLine(error.Message);
            else MessageBox.Show(error.Message, "小驰安装未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
    }
}

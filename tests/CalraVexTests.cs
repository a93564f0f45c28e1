/*
 * Runs the built CalraVex.exe under mono through its file handshake. Each test gets its own
 * temporary working directory with an update/ folder holding an executable setup.sh. The program
 * is launched with a process id, the installer path, the installer's SHA-256, a version and
 * further fixed arguments. The tests then watch update/ for launcher.ready, write
 * launcher.approved, and expect either the installed file left by the script or a message in
 * launcher.error.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

// The app's side of the update handshake: the installer in update/, the app's working directory above it.
public class CalraVexTests {
    /// <summary>
    /// Fixed to the Debug net48 build under the repository root, so that project must be built
    /// before these tests run.
    /// </summary>
    static readonly string Exe = Path.Combine(Pdv.Root, "CalraVex/bin/Debug/net48/CalraVex.exe");
    readonly string dir = Pdv.Temp(), update;
    string Setup => Path.Combine(update, "setup.sh");
    string Beside(string name) => Path.Combine(update, name);

    public CalraVexTests() {
        update = Directory.CreateDirectory(Path.Combine(dir, "update")).FullName;
        File.WriteAllText(Setup, "#!/bin/sh\necho ok > installed\n");
        Pdv.Run("chmod", "+x " + Setup);
        // Empty placeholder matching the relative pdv.exe argument that Launch passes, which is
        // resolved against dir.
        File.WriteAllText(Path.Combine(dir, "pdv.exe"), "");
    }
    /// <summary>
    /// Recomputed from the current bytes each call, so appending to setup.sh afterwards makes
    /// earlier results stale.
    /// </summary>
    string Hash() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Setup)));
    /// <summary>
    /// Runs on the thread pool so the test can keep writing approval files while mono blocks.
    /// </summary>
    Task<(int Code, string Out)> Launch(int pid, string hash, string version = "3.1.0") =>
        Task.Run(() => Pdv.Run("mono", $"{Exe} {pid} update/setup.sh {hash} {version} pdv.exe 2026.12/1", dir: dir));
    static void WaitFor(string file) {
        // Polls up to 200 times at 100 ms, about 20 seconds, then asserts with the missing path as
        // the message.
        for (int i = 0; i < 200 && !File.Exists(file); i++) Thread.Sleep(100);
        Assert.True(File.Exists(file), file);
    }
    /// <summary>
    /// Starts `true` and waits for it, yielding the id of a process that has already exited.
    /// </summary>
    static int EndedPid() { using var p = Process.Start("true")!; p.WaitForExit(); return p.Id; }

    [Fact]
    public async Task StartsTheInstallerAfterApprovalAndThePdvEnded() {
        using var pdv = Process.Start("sleep", "60")!;
        var run = Launch(pdv.Id, Hash());
        WaitFor(Beside("launcher.ready"));
        pdv.Kill(); pdv.WaitForExit();
        File.WriteAllText(Beside("launcher.approved"), "");
        Assert.Equal(0, (await run).Code);
        WaitFor(Beside("installed"));
        Assert.False(File.Exists(Beside("launcher.ready")));
        Assert.False(File.Exists(Beside("launcher.error")));
    }

    [Fact]
    public async Task RefusesAWrongOrReplacedInstaller() {
        Assert.Equal(1, (await Launch(EndedPid(), new string('0', 64))).Code);
        Assert.Equal("SHA256 do instalador divergente.", File.ReadAllText(Beside("launcher.error")));
        var run = Launch(EndedPid(), Hash());
        WaitFor(Beside("launcher.ready"));
        // Changes the installer after launcher.ready, when the launched hash already matched.
        File.AppendAllText(Setup, "# replaced\n");
        File.WriteAllText(Beside("launcher.approved"), "");
        Assert.Equal(1, (await run).Code);
        Assert.Equal("Instalador alterado durante o processo.", File.ReadAllText(Beside("launcher.error")));
        Thread.Sleep(500);
        Assert.False(File.Exists(Beside("installed")));
    }

    [Fact]
    public async Task WritesArgumentErrorsToTheWorkingDirectory() {
        Assert.Equal(1, Pdv.Run("mono", $"{Exe} 1 2 3", dir: dir).Code);
        Assert.Equal("Argumentos de atualização inválidos.", File.ReadAllText(Path.Combine(dir, "launcher.error")));
        // "3.1" instead of the default "3.1.0" is expected to be refused.
        Assert.Equal(1, (await Launch(EndedPid(), Hash(), "3.1")).Code);
        Assert.Equal("Dados do manifesto inválidos.", File.ReadAllText(Path.Combine(dir, "launcher.error")));
        Assert.False(File.Exists(Beside("launcher.error")));
    }
}

/*
 * Starts an installer only after its SHA-256 matches an expected value, coordinating with a
 * running main process through marker files in the installer's folder. Main validates six
 * arguments, writes a ready marker, polls for an approved marker, waits for the given process to
 * exit, rechecks the hash, then starts the installer through the shell. Any failure writes its
 * message to the error file and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;

internal class CalraVex {
    /// <summary>
    /// Stays empty until the setup path is known, so a failure before it is set writes the error file
    /// relative to the working directory.
    /// </summary>
    private static string Folder = "";
    private static string Ready {
        get { return Path.Combine(Folder, "launcher.ready"); }
    }
    private static string Approved {
        get { return Path.Combine(Folder, "launcher.approved"); }
    }
    private static string Error {
        get { return Path.Combine(Folder, "launcher.error"); }
    }
    private static string Digest(string file) {
        using (SHA256 hash = SHA256.Create())
        using (FileStream stream = File.OpenRead(file)) {
            // Produces 64 lowercase hex characters with no separators, the same form the hash
            // argument is checked against, so the ordinal comparison works.
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    private static void Fail(string text) {
        // Write errors are swallowed so Main still returns 1.
        try { File.WriteAllText(Error, text, Encoding.UTF8); } catch {}
    }
    private static int Main(string[] args) {
        int pid = 0;
        try {
            // Argument order is process id, installer path, expected hash, version, installed
            // target path, tag.
            if (args.Length != 6) throw new Exception("Argumentos de atualização inválidos.");
            if (!int.TryParse(args[0], out pid) || pid < 1) throw new Exception("Processo principal inválido.");
            string setup = Path.GetFullPath(args[1]);
            string hash = args[2].ToLowerInvariant();
            string version = args[3];
            string target = Path.GetFullPath(args[4]);
            string tag = args[5];
            if (!Regex.IsMatch(hash, "^[0-9a-f]{64}$") ||
                !Regex.IsMatch(version, "^\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?$") ||
                tag.Length > 24 || !Regex.IsMatch(tag, "^[0-9./-]*$")) throw new Exception("Dados do manifesto inválidos.");
            Folder = Path.GetDirectoryName(setup);
            if (!File.Exists(setup) || !File.Exists(target)) throw new Exception("Instalador ou PDV instalado não encontrado.");
            if (!Digest(setup).Equals(hash, StringComparison.Ordinal)) throw new Exception("SHA256 do instalador divergente.");
            // Clearing old markers first keeps an approval from an earlier run from ending the
            // wait.
            try { File.Delete(Approved); } catch {}
            try { File.Delete(Error); } catch {}
            File.WriteAllText(Ready, "ready", Encoding.UTF8);
            // Polls every 120 ms for up to 45 seconds.
            DateTime limit = DateTime.UtcNow.AddSeconds(45);
            while (!File.Exists(Approved)) {
                if (DateTime.UtcNow > limit) throw new Exception("PDV não confirmou a atualização.");
                Thread.Sleep(120);
            }
            try {
                Process process = Process.GetProcessById(pid);
                if (!process.WaitForExit(180000)) throw new Exception("Feche o PDV antes da instalação.");
            } catch (ArgumentException) {}
            // Hashes again because the file could change during the waits.
            if (!Digest(setup).Equals(hash, StringComparison.Ordinal)) throw new Exception("Instalador alterado durante o processo.");
            ProcessStartInfo start = new ProcessStartInfo(setup);
            start.UseShellExecute = true;
            start.WorkingDirectory = Folder;
            Process.Start(start);
            return 0;
        } catch (Exception ex) {
            Fail(ex.Message);
            return 1;
        } finally {
            try { if (File.Exists(Ready)) File.Delete(Ready); } catch {}
        }
    }
}

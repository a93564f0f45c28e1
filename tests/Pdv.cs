/*
 * Shared helpers for the test classes. Run starts a process with redirected streams and a
 * one-minute limit. A3 sends JSON requests to the built A3Provider, one per line, and parses each
 * output line as a reply. The assertion helpers check replies against Chain, a certificate chain
 * created in memory. Test parallelization is off for the assembly, so processes that type into
 * dialogs or share a token directory never overlap.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The point-of-sale app's side: starts the built programs with mono, as the app does, and reads
// what they answer and leave behind.
static class Pdv {
    /// <summary>
    /// Four directory levels above the test binaries; every built program path is joined to it.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static string Temp() { var d = Path.Combine(Path.GetTempPath(), "pdv-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    public static (int Code, string Out) Run(string file, string args, string input = "", string dir = "", IDictionary<string, string>? env = null) {
        var start = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        foreach (var e in env ?? new Dictionary<string, string>()) start.Environment[e.Key] = e.Value;
        using var p = Process.Start(start)!;
        // Closing stdin after the requests lets the child see end of input.
        p.StandardInput.Write(input); p.StandardInput.Close();
        // stderr is drained and discarded so the child cannot stall on a full pipe; only stdout is
        // returned.
        var output = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
        // After 60 seconds the whole process tree is killed; the second wait ensures ExitCode can
        // be read.
        if (!p.WaitForExit(60000)) p.Kill(true);
        p.WaitForExit();
        return (p.ExitCode, output.Result);
    }
    public static void Must(IDictionary<string, string> env, string file, string args) { var r = Run(file, args, env: env); Assert.True(r.Code == 0, r.Out); }

    // A3Provider with one request a line; `person` is the shell line with which the person answers
    // the PIN dialog, a moment after it shows.
    public static (int Code, JsonNode[] Replies) A3(IDictionary<string, string> env, string? person, params object[] requests) {
        // Runs alongside the provider: xdotool --sync blocks until a window titled like
        // 'autoriza…A3' appears, then after one second the person's line is run.
        using var typing = person == null ? null : Process.Start("bash", new[] { "-c", "xdotool search --sync --name 'autoriza.*A3' >/dev/null && sleep 1 && " + person });
        var r = Run("mono", Path.Combine(Root, "A3Provider/bin/Debug/net48/A3Provider.exe"), string.Concat(requests.Select(q => JsonSerializer.Serialize(q) + "\n")), env: env);
        // Killed if still waiting 10 seconds after the provider exits, for example when no dialog
        // ever opened.
        if (typing != null && !typing.WaitForExit(10000)) typing.Kill();
        // Empty lines are dropped; every other line must parse as JSON or the test fails.
        return (r.Code, r.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray());
    }
    public static JsonNode Listed(IDictionary<string, string> env, object list) =>
        A3(env, null, list).Replies.Single()["results"]!.AsArray().Single(c => (string)c!["thumbprint"]! == Chain.Leaf.Thumbprint)!;
    public static void Fail(IDictionary<string, string> env, string error, string? person, params object[] requests) {
        var r = A3(env, person, requests);
        Assert.Equal(1, r.Code);
        // Only the last reply is checked, so earlier replies such as a successful open may precede
        // the error.
        Assert.Equal(error, (string)r.Replies.Last()["error"]!);
    }
    public static object Open(JsonNode listed) => new { action = "open", descriptor = listed["descriptor"] };
    public static object Sign(string hash = "SHA256") => new { action = "sign", hash, digest = Convert.ToBase64String(Chain.Digest) };
    public static void OpensWithTheIntermediateAlone(JsonNode reply) {
        Assert.Equal(Chain.Leaf.Thumbprint, (string)reply["result"]!["thumbprint"]!);
        // The returned chain must hold exactly the intermediate's DER bytes, with neither leaf nor
        // root.
        Assert.Equal(new[] { Convert.ToBase64String(Chain.Intermediate.RawData) }, reply["chain"]!.AsArray().Select(c => (string)c!));
    }
    public static void Verifies(JsonNode reply) {
        using var key = Chain.Leaf.GetRSAPublicKey()!;
        // PKCS#1 v1.5 over the fixed SHA-256 Digest, matching the hash that Sign sends by default.
        Assert.True(key.VerifyHash(Chain.Digest, Convert.FromBase64String((string)reply["signature"]!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

// A chain valid now, made at test time: self-signed root, intermediate CA, leaf with an RSA 2048 key.
static class Chain {
    public static readonly RSA LeafKey = RSA.Create(2048);
    public static readonly X509Certificate2 Root, Intermediate, Leaf;
    public static readonly byte[] Digest = SHA256.HashData("NFC-e"u8);
    static Chain() {
        // Valid from yesterday's UTC midnight for 30 days, so the chain is current whenever the
        // tests run.
        var from = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1)); var to = from.AddDays(30);
        using RSA rootKey = RSA.Create(2048), intermediateKey = RSA.Create(2048);
        Root = Request("Raiz Teste", rootKey, true).CreateSelfSigned(from, to);
        Intermediate = Request("Intermediaria Teste", intermediateKey, true).Create(Root, from, to, new byte[] { 2 });
        // The issuer carries the intermediate's private key so it can sign the leaf; it is
        // disposed once the leaf exists.
        using var issuer = Intermediate.CopyWithPrivateKey(intermediateKey);
        Leaf = Request("PDV Teste", LeafKey, false).Create(issuer, from, to, new byte[] { 3 });
    }
    static CertificateRequest Request(string name, RSA key, bool ca) {
        var r = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with no path length limit, in a critical extension.
        if (ca) r.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return r;
    }
}

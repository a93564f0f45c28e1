/*
 * Runs A3Provider's windows provider against Mono's certificate store, with XDG_CONFIG_HOME
 * pointing at a temporary directory. The static constructor uses certmgr to import the leaf with
 * its private key into the current user's My store, add the leaf certificate there, and add the
 * intermediate to CA. The tests then list, open and sign, and check the error that each forbidden
 * request returns.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Provider "windows": Mono's X509Store, a CurrentUser store of this run's own filled with certmgr.
public class WindowsStoreTests {
    static readonly string Dir = Pdv.Temp();
    static readonly Dictionary<string, string> Env = new() { ["XDG_CONFIG_HOME"] = Dir };
    static readonly object List = new { action = "list", provider = "windows" };
    static WindowsStoreTests() {
        // The password given to ExportPkcs12 must match the one passed with -p to certmgr below.
        File.WriteAllBytes(Dir + "/leaf.pfx", Chain.Leaf.CopyWithPrivateKey(Chain.LeafKey).ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "x"));
        File.WriteAllBytes(Dir + "/leaf.cer", Chain.Leaf.RawData);
        File.WriteAllBytes(Dir + "/int.cer", Chain.Intermediate.RawData);
        Pdv.Must(Env, "certmgr", $"-importKey -c -p x My {Dir}/leaf.pfx");
        Pdv.Must(Env, "certmgr", $"-add -c My {Dir}/leaf.cer");
        Pdv.Must(Env, "certmgr", $"-add -c CA {Dir}/int.cer");
    }

    [Fact]
    public void ListsTheLeafOfTheCurrentUser() {
        var leaf = Pdv.Listed(Env, List);
        Assert.Equal("CN=PDV Teste", (string)leaf["subject"]!);
        Assert.Equal("windows", (string)leaf["descriptor"]!["provider"]!);
        Assert.Equal(Chain.Leaf.Thumbprint, (string)leaf["descriptor"]!["thumbprint"]!);
        Assert.Equal("CurrentUser", (string)leaf["descriptor"]!["store"]!);
    }

    [Fact]
    public void OpensWithTheIntermediateAlone() => Pdv.OpensWithTheIntermediateAlone(Pdv.A3(Env, null, Pdv.Open(Pdv.Listed(Env, List))).Replies.Single());

    [Fact]
    public void SignsAfterOpen() => Pdv.Verifies(Pdv.A3(Env, null, Pdv.Open(Pdv.Listed(Env, List)), Pdv.Sign()).Replies[1]);

    [Fact]
    public void RefusesWhatTheRulesForbid() {
        var open = Pdv.Open(Pdv.Listed(Env, List));
        // A sign request with no prior open in the same run is expected to fail.
        Pdv.Fail(Env, "Operação A3 inválida.", null, Pdv.Sign());
        Pdv.Fail(Env, "Algoritmo de assinatura não permitido.", null, open, Pdv.Sign("MD5"));
        // Sign always sends the 32-byte SHA-256 Digest, which the test expects to be refused under
        // SHA512.
        Pdv.Fail(Env, "Digest inválido.", null, open, Pdv.Sign("SHA512"));
        Pdv.Fail(Env, "Provedor A3 não reconhecido.", null, new { action = "list", provider = "a1" });
        // Thumbprint "00" matches no certificate in the store.
        Pdv.Fail(Env, "Certificado não encontrado no Windows. Conecte o dispositivo e instale o middleware.", null,
            new { action = "open", descriptor = new { provider = "windows", thumbprint = "00", store = "CurrentUser" } });
    }
}

/*
 * Runs A3Provider's pkcs11 and safesign providers against a SoftHSM2 token created once for the
 * class in a temporary directory. The static constructor writes a softhsm2.conf pointing at that
 * directory and creates a token labelled A3 with user PIN 1234. It imports the leaf's private key
 * under id 01, then writes the leaf with the same id, plus the intermediate and root certificates.
 * Env points the provider at this configuration and at a WINDIR whose System32 holds a copy of
 * token.dll.
 */
using Xunit;

// Providers "pkcs11" and "safesign": a SoftHSM2 token of this run's own behind the stand-in driver
// (stubs/token.c); the person types the PIN into the dialog with xdotool.
public class TokenTests {
    static readonly string Dir = Pdv.Temp(), Module = Path.Combine(AppContext.BaseDirectory, "token.dll");
    static readonly Dictionary<string, string> Env = new() { ["SOFTHSM2_CONF"] = Dir + "/softhsm2.conf", ["XDG_CONFIG_HOME"] = Dir, ["WINDIR"] = Dir + "/win" };
    static readonly object List = new { action = "list", provider = "pkcs11", module = Module };
    /// <summary>
    /// Shell line for the PIN dialog: types 1234, the token's user PIN, then presses Enter.
    /// </summary>
    const string Pin = "xdotool type 1234; xdotool key Return";
    static TokenTests() {
        Directory.CreateDirectory(Dir + "/tokens");
        Directory.CreateDirectory(Dir + "/win/System32");
        // Copied under the name that the safesign provider is expected to load from WINDIR.
        File.Copy(Module, Dir + "/win/System32/aetpkss1.dll");
        File.WriteAllText(Env["SOFTHSM2_CONF"], $"directories.tokendir = {Dir}/tokens\nobjectstore.backend = file\n");
        File.WriteAllText(Dir + "/key.pem", Chain.LeafKey.ExportPkcs8PrivateKeyPem());
        Pdv.Must(Env, "softhsm2-util", "--init-token --free --label A3 --pin 1234 --so-pin 4321");
        // Id 01 ties the key to the leaf certificate written below; the intermediate and root get
        // no id.
        Pdv.Must(Env, "softhsm2-util", $"--import {Dir}/key.pem --token A3 --label k --id 01 --pin 1234");
        foreach (var (name, cert, id) in new[] { ("leaf", Chain.Leaf, " --id 01"), ("int", Chain.Intermediate, ""), ("root", Chain.Root, "") }) {
            File.WriteAllBytes($"{Dir}/{name}.der", cert.RawData);
            Pdv.Must(Env, "pkcs11-tool", $"--module /usr/lib/softhsm/libsofthsm2.so --login --pin 1234 --write-object {Dir}/{name}.der --type cert --label {name}{id}");
        }
    }

    [Fact]
    public void ListsTheLeafOnTheToken() {
        var descriptor = Pdv.Listed(Env, List)["descriptor"]!;
        Assert.Equal("pkcs11", (string)descriptor["provider"]!);
        Assert.Matches("^[0-9a-f]{16}$", (string)descriptor["serial"]!);
        // Base64 of the single byte 01, the id given at import.
        Assert.Equal("AQ==", (string)descriptor["id"]!);
        Assert.Equal(Module, (string)descriptor["module"]!);
    }

    [Fact]
    public void SafesignLoadsTheDriverFromWindir() =>
        Assert.Equal(Dir + "/win/System32/aetpkss1.dll", (string)Pdv.Listed(Env, new { action = "list", provider = "safesign" })["descriptor"]!["module"]!);

    [Fact]
    public void OpensWithTheIntermediateFromTheToken() => Pdv.OpensWithTheIntermediateAlone(Pdv.A3(Env, null, Pdv.Open(Pdv.Listed(Env, List))).Replies.Single());

    [Fact]
    public void SignsAfterThePinIsTyped() => Pdv.Verifies(Pdv.A3(Env, Pin, Pdv.Open(Pdv.Listed(Env, List)), Pdv.Sign()).Replies[1]);

    [Fact]
    public void RefusesACancelledOrWrongPinAndAModuleOutsideTheRules() {
        var open = Pdv.Open(Pdv.Listed(Env, List));
        Pdv.Fail(Env, "Autorização A3 cancelada pelo usuário.", "xdotool key Escape", open, Pdv.Sign());
        // The wrong PIN fails the first sign, and the expected error is the last reply, after the
        // second sign.
        Pdv.Fail(Env, "Dispositivo PKCS#11: CKR_PIN_INCORRECT. Sem nova tentativa automática de PIN.", "xdotool type 0000; xdotool key Return", open, Pdv.Sign(), Pdv.Sign());
        // A bare file name is refused, while the full Module path in List is accepted.
        Pdv.Fail(Env, "Selecione a DLL PKCS#11 instalada pelo fabricante.", null, new { action = "list", provider = "pkcs11", module = "token.dll" });
    }
}

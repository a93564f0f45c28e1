/*
 * Runs as a line-based JSON helper on standard input and output. It lists RSA certificates that
 * have private keys, opens one of them, and signs supplied digests with it, using either the
 * Windows certificate store or a PKCS#11 module. Main reads one request per line and dispatches on
 * its action. Open fills the static descriptor, certificate and either a Windows RSA key or a
 * PKCS#11 library, slot and session, and Sign and PublicChain read that state. Any failure sends
 * one error reply and ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

internal class A3Provider
{
    static IPkcs11Library lib;
    static ISlot slot;
    static ISession session;
    static X509Certificate2 cert;
    /// <summary>
    /// Set only when a Windows-store certificate is opened; Sign uses a non-null value to choose
    /// Windows signing over the PKCS#11 session.
    /// </summary>
    static System.Security.Cryptography.RSA rsa;
    static Dictionary<string, object> descriptor;
    /// <summary>
    /// loggedIn decides whether shutdown calls Logout; loginAttempted limits Login to one attempt
    /// per process, so a wrong PIN is never retried.
    /// </summary>
    static bool loggedIn;
    static bool loginAttempted;
    /// <summary>
    /// The same limit is reused by Main as the maximum request line length, counted in characters.
    /// </summary>
    static System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576 };
    static Pkcs11InteropFactories f = new Pkcs11InteropFactories();
    /// <summary>
    /// Missing or null values come back as an empty string, so absent fields fail comparisons
    /// instead of throwing.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k,out v) && v != null ? v.ToString() : ""; }
    /// <summary>
    /// Returns null when the key is absent or its value is not a JSON object; Open turns that null
    /// into an error.
    /// </summary>
    static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
    static void Reply(object o) { Console.WriteLine(json.Serialize(o)); Console.Out.Flush(); }

    /// <summary>
    /// The dates are emitted as UTC in round-trip "o" format, while "expired" compares local now
    /// against NotBefore and NotAfter, which X509Certificate2 reports in local time.
    /// </summary>
    static Dictionary<string,object> View(X509Certificate2 c, Dictionary<string,object> d) { return new Dictionary<string,object>{{"descriptor",d},{"subject",c.Subject},{"issuer",c.Issuer},{"thumbprint",c.Thumbprint},{"valid_from",c.NotBefore.ToUniversalTime().ToString("o")},{"valid_until",c.NotAfter.ToUniversalTime().ToString("o")},{"expired",DateTime.Now<c.NotBefore||DateTime.Now>c.NotAfter},{"certificate",Convert.ToBase64String(c.RawData)},{"architecture",Environment.Is64BitProcess?"x64":"x86"}}; }
    /// <summary>
    /// Builds the chain with every certificate on the open token added as an extra store.
    /// Revocation is off and AllFlags ignores validity errors, and the two-second timeout bounds
    /// online issuer retrieval. The Build result is not checked, so whatever elements were
    /// assembled are used.
    /// </summary>
    static List<string> PublicChain() {
        List<string> certs = new List<string>();
        using (X509Chain chain = new X509Chain()) {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(2);
            if (session != null)
                foreach (IObjectHandle o in CertObjects(session)) {
                    byte[] raw = session.GetAttributeValue(o,new List<CKA>{CKA.CKA_VALUE})[0].GetValueAsByteArray();
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(raw));
                }
            chain.Build(cert);
            // Skip(1) drops the signing certificate itself, and the subject/issuer test drops
            // self-signed roots, so only intermediates are returned.
            foreach (X509ChainElement e in chain.ChainElements.Cast<X509ChainElement>().Skip(1)) if (e.Certificate.Subject!=e.Certificate.Issuer) certs.Add(Convert.ToBase64String(e.Certificate.RawData));
        }
        return certs;
    }
    /// <summary>
    /// Accepts only an absolute path to an existing .dll file. Main's flow reaches this at most
    /// once per process, because list ends the loop and a failed open ends the process.
    /// </summary>
    static void LoadModule(string path) {
        if(!Path.IsPathRooted(path)||!File.Exists(path)||!path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)) throw new Exception("Selecione a DLL PKCS#11 instalada pelo fabricante.");
        lib=f.Pkcs11LibraryFactory.LoadPkcs11Library(f,Path.GetFullPath(path),AppType.MultiThreaded);
    }
    /// <summary>
    /// Matches X.509 certificate objects only; listing, opening and chain building all enumerate
    /// through this filter.
    /// </summary>
    static List<IObjectHandle> CertObjects(ISession s) { return s.FindAllObjects(new List<IObjectAttribute>{f.ObjectAttributeFactory.Create(CKA.CKA_CLASS,CKO.CKO_CERTIFICATE),f.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE,CKC.CKC_X_509)}); }

    static List<object> ListCerts(Dictionary<string,object> req) {
        List<object> r = new List<object>(); string provider=S(req,"provider");
        // This one preset provider value is rewritten to pkcs11 with a fixed module under WINDIR:
        // System32 for a 64-bit process, SysWOW64 for a 32-bit one.
        if(provider=="safesign") { provider="pkcs11"; string windir=Environment.GetEnvironmentVariable("WINDIR"); req["module"]=Path.Combine(windir, Environment.Is64BitProcess ? "System32" : "SysWOW64", "aetpkss1.dll"); }
        if(provider=="windows") {
            foreach (StoreLocation loc in new[]{StoreLocation.CurrentUser,StoreLocation.LocalMachine}) using(X509Store st=new X509Store(StoreName.My,loc)) {
                st.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 c in st.Certificates) using(c) {
                    // Only certificates with a private key and the RSA public-key OID are offered,
                    // the same OID that Open later requires.
                    if(!c.HasPrivateKey||c.PublicKey.Oid.Value!="1.2.840.113549.1.1.1")continue;
                    Dictionary<string,object> d=new Dictionary<string,object>{{"provider","windows"},{"thumbprint",c.Thumbprint},{"store",loc.ToString()},{"architecture",Environment.Is64BitProcess?"x64":"x86"}}; r.Add(View(c,d));
                }
            }
        } else if(provider=="pkcs11") {
            LoadModule(S(req,"module"));
            // Read-only sessions without login are used here, so listing never asks for a PIN.
            foreach(ISlot s in lib.GetSlotList(SlotsType.WithTokenPresent)) {
                ITokenInfo ti=s.GetTokenInfo();
                using(ISession ses=s.OpenSession(SessionType.ReadOnly)) foreach(IObjectHandle o in CertObjects(ses)) {
                    List<IObjectAttribute> a=ses.GetAttributeValue(o,new List<CKA>{CKA.CKA_VALUE,CKA.CKA_ID});
                    using(X509Certificate2 c=new X509Certificate2(a[0].GetValueAsByteArray())) {
                        if(c.PublicKey.Oid.Value!="1.2.840.113549.1.1.1")continue;
                        // Entries with an empty CKA_ID are skipped, because Open and Sign use the
                        // id to pick the certificate and its private key.
                        byte[] id=a[1].GetValueAsByteArray(); if(id.Length==0)continue;
                        // The token serial is trimmed because PKCS#11 pads it with blanks. Open
                        // matches this descriptor field for field, so it must be echoed back
                        // unchanged.
                        Dictionary<string,object> d=new Dictionary<string,object>{{"provider","pkcs11"},{"module",Path.GetFullPath(S(req,"module"))},{"serial",ti.SerialNumber.Trim()},{"id",Convert.ToBase64String(id)},{"thumbprint",c.Thumbprint},{"architecture",Environment.Is64BitProcess?"x64":"x86"}}; r.Add(View(c,d));
                    }
                }
            }
        } else throw new Exception("Provedor A3 não reconhecido.");
        return r;
    }
    static void Open(Dictionary<string,object> d) {
        if(d==null)throw new Exception("Certificado A3 não selecionado."); descriptor=d;
        if(S(d,"provider")=="windows") {
            // Enum.TryParse also accepts numeric strings; IsDefined rejects numbers with no named
            // member, for example "7".
            StoreLocation loc; if(!Enum.TryParse(S(d,"store"),out loc) || !Enum.IsDefined(typeof(StoreLocation),loc))throw new Exception("Repositório Windows inválido.");
            // The first thumbprint match with a private key is kept and every other enumerated
            // certificate is disposed.
            using(X509Store st=new X509Store(StoreName.My,loc)) { st.Open(OpenFlags.OpenExistingOnly); foreach(X509Certificate2 c in st.Certificates) if(c.Thumbprint.Equals(S(d,"thumbprint"),StringComparison.OrdinalIgnoreCase)&&c.HasPrivateKey){cert=c;break;} else c.Dispose(); }
            if(cert==null)throw new Exception("Certificado não encontrado no Windows. Conecte o dispositivo e instale o middleware.");
            rsa=cert.GetRSAPrivateKey(); if(rsa==null)throw new Exception("O provedor Windows não disponibiliza chave RSA.");
        } else if(S(d,"provider")=="pkcs11") {
            // The token serial must match exactly one present token; no match or two tokens
            // sharing the serial both fail.
            LoadModule(S(d,"module")); List<ISlot> slots=lib.GetSlotList(SlotsType.WithTokenPresent).Where(x=>x.GetTokenInfo().SerialNumber.Trim()==S(d,"serial")).ToList(); if(slots.Count!=1)throw new Exception("Token ausente ou identificação ambígua."); slot=slots[0]; session=slot.OpenSession(SessionType.ReadOnly);
            // Every certificate object is scanned instead of stopping at the first match, so a
            // second object with the same thumbprint and id is caught as a duplicate.
            foreach(IObjectHandle o in CertObjects(session)) { List<IObjectAttribute> a=session.GetAttributeValue(o,new List<CKA>{CKA.CKA_VALUE,CKA.CKA_ID}); X509Certificate2 c=new X509Certificate2(a[0].GetValueAsByteArray()); if(c.Thumbprint.Equals(S(d,"thumbprint"),StringComparison.OrdinalIgnoreCase)&&Convert.ToBase64String(a[1].GetValueAsByteArray())==S(d,"id")){if(cert!=null){c.Dispose();throw new Exception("Certificado duplicado no token.");}cert=c;} else c.Dispose(); }
            if(cert==null)throw new Exception("Certificado selecionado não encontrado no token.");
        } else throw new Exception("Provedor A3 inválido.");
        // These checks apply to both providers after the certificate is found.
        if(cert.PublicKey.Oid.Value!="1.2.840.113549.1.1.1")throw new Exception("NFC-e exige certificado RSA."); if(DateTime.Now<cert.NotBefore||DateTime.Now>cert.NotAfter)throw new Exception("Certificado fora da validade.");
    }
    /// <summary>
    /// Shows a modal, topmost dialog and returns the PIN as UTF-8 bytes that the caller must zero.
    /// Cancel throws OperationCanceledException, which SafeError reports as a user cancellation.
    /// </summary>
    static byte[] AskPin(string label) {
        using (Form f=new Form()) using(TextBox t=new TextBox()) {
            f.Text="Nota Smart — autorização A3"; f.Width=460; f.Height=220; f.FormBorderStyle=FormBorderStyle.FixedDialog; f.StartPosition=FormStartPosition.CenterScreen; f.MaximizeBox=false; f.MinimizeBox=false; f.TopMost=true;
            Label l=new Label{Left=15,Top=12,Width=410,Height=55,Text="Informe o PIN do token "+label+".\nO PIN não será salvo. Uma tentativa por operação."}; t.Left=15; t.Top=74; t.Width=410; t.UseSystemPasswordChar=true; t.MaxLength=128;
            Button ok=new Button{Text="Autorizar",Left=220,Top=115,DialogResult=DialogResult.OK}; Button cancel=new Button{Text="Cancelar",Left=325,Top=115,DialogResult=DialogResult.Cancel}; f.Controls.AddRange(new Control[]{l,t,ok,cancel}); f.AcceptButton=ok; f.CancelButton=cancel;
            if (f.ShowDialog()!=DialogResult.OK) throw new OperationCanceledException(); byte[] pin=Encoding.UTF8.GetBytes(t.Text); t.Clear(); return pin;
        }
    }
    /// <summary>
    /// loginAttempted is set before any check, so even a failed attempt is not repeated. On a
    /// protected authentication path the PIN stays null and entry is left to the device.
    /// CKR_USER_ALREADY_LOGGED_IN is accepted, but loggedIn stays false, so this process will not
    /// log out a session it did not log in.
    /// </summary>
    static void Login() {
        if(loginAttempted) return; loginAttempted=true; ITokenInfo ti=slot.GetTokenInfo(); if(ti.TokenFlags.UserPinLocked)throw new Exception("PIN bloqueado no dispositivo. Contate o fabricante.");
        if(!ti.TokenFlags.LoginRequired) return; byte[] pin=null;
        try { if(!ti.TokenFlags.ProtectedAuthenticationPath)pin=AskPin(ti.Label.Trim()); session.Login(CKU.CKU_USER,pin); loggedIn=true; }
        catch(Pkcs11Exception ex) { if(ex.RV!=CKR.CKR_USER_ALREADY_LOGGED_IN)throw; } finally { if(pin!=null) Array.Clear(pin,0,pin.Length); }
    }
    static byte[] Sign(Dictionary<string,object> req) {
        // The digest length must fit the named hash; for example, SHA256 needs exactly 32 bytes,
        // which is 44 Base64 characters.
        byte[] digest=Convert.FromBase64String(S(req,"digest")); string hash=S(req,"hash"); string prefix; int expected;
        switch(hash){ case "SHA1":prefix="3021300906052B0E03021A05000414";expected=20;break; case "SHA256":prefix="3031300D060960864801650304020105000420";expected=32;break; case "SHA384":prefix="3041300D060960864801650304020205000430";expected=48;break; case "SHA512":prefix="3051300D060960864801650304020305000440";expected=64;break; default:throw new Exception("Algoritmo de assinatura não permitido.");}
        if(digest.Length!=expected)throw new Exception("Digest inválido.");
        byte[] sig;
        if(rsa!=null) sig=rsa.SignHash(digest,new System.Security.Cryptography.HashAlgorithmName(hash),System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        else { Login(); List<IObjectHandle> keys=session.FindAllObjects(new List<IObjectAttribute>{f.ObjectAttributeFactory.Create(CKA.CKA_CLASS,CKO.CKO_PRIVATE_KEY),f.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE,CKK.CKK_RSA),f.ObjectAttributeFactory.Create(CKA.CKA_ID,Convert.FromBase64String(S(descriptor,"id")))}); if(keys.Count==0){keys=session.FindAllObjects(new List<IObjectAttribute>{f.ObjectAttributeFactory.Create(CKA.CKA_CLASS,CKO.CKO_PRIVATE_KEY),f.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE,CKK.CKK_RSA)});} if(keys.Count!=1)throw new Exception("Chave privada ausente ou ambígua no token. Nenhuma escolha automática entre múltiplas chaves.");
            // Parses the hex prefix two characters per byte; for example, "30" becomes 0x30.
            // CKM_RSA_PKCS only pads the bytes it is given, so prefix plus digest must form the
            // block that the PKCS#1 verification below expects.
            byte[] prefixBytes=Enumerable.Range(0,prefix.Length/2).Select(i=>Convert.ToByte(prefix.Substring(i*2,2),16)).ToArray();
            // Tokens that do not know CKA_ALWAYS_AUTHENTICATE report CKR_ATTRIBUTE_TYPE_INVALID,
            // which is treated as false; any other error propagates.
            bool pinPerSign=false; try{pinPerSign=session.GetAttributeValue(keys[0],new List<CKA>{CKA.CKA_ALWAYS_AUTHENTICATE})[0].GetValueAsBool();}catch(Pkcs11Exception ex){if(ex.RV!=CKR.CKR_ATTRIBUTE_TYPE_INVALID)throw;}
            // When the key needs authentication per signature, a second PIN is requested unless
            // the token has its own PIN path, and it is passed to the Sign overload that takes a
            // PIN.
            byte[] pin=null; try{ if(pinPerSign && !slot.GetTokenInfo().TokenFlags.ProtectedAuthenticationPath) pin=AskPin(slot.GetTokenInfo().Label.Trim());
            using(IMechanism m=f.MechanismFactory.Create(CKM.CKM_RSA_PKCS)) sig=pinPerSign?session.Sign(m,keys[0],pin,prefixBytes.Concat(digest).ToArray()):session.Sign(m,keys[0],prefixBytes.Concat(digest).ToArray()); }
            finally{ if(pin!=null)Array.Clear(pin,0,pin.Length); }
        }
        // Both providers' signatures are checked against the opened certificate's public key, so a
        // device that signed with a different key is rejected.
        using(System.Security.Cryptography.RSA pub=cert.GetRSAPublicKey()) if(!pub.VerifyHash(digest,sig,new System.Security.Cryptography.HashAlgorithmName(hash),System.Security.Cryptography.RSASignaturePadding.Pkcs1))throw new Exception("Assinatura do dispositivo não confere com o certificado selecionado.");
        return sig;
    }
    /// <summary>
    /// Known exception types get fixed messages, and PKCS#11 errors show their return-value name.
    /// Any other message longer than 300 characters is replaced by a generic one.
    /// </summary>
    static string SafeError(Exception ex) { if(ex is OperationCanceledException)return"Autorização A3 cancelada pelo usuário.";if(ex is BadImageFormatException)return"Driver de arquitetura diferente. Selecione x86 ou x64 conforme a DLL.";Pkcs11Exception p=ex as Pkcs11Exception;if(p!=null)return"Dispositivo PKCS#11: "+p.RV+". Sem nova tentativa automática de PIN.";if(ex is System.Security.Cryptography.CryptographicException)return"Provedor Windows não conseguiu assinar (código "+ex.HResult.ToString("X8")+"). Confira token, PIN, driver e autorização do certificado.";if(ex is DllNotFoundException)return"DLL do fabricante ou dependência não encontrada.";return ex.Message.Length>300?"Falha no provedor A3.":ex.Message; }
    /// <summary>
    /// STAThread is needed for the Windows Forms PIN dialog. Requests are handled in order: list
    /// replies once and stops, open is accepted only while no certificate is held, and sign only
    /// after one is.
    /// </summary>
    [STAThread] static int Main() {
        // UTF8Encoding(false) writes no byte-order mark, so the first reply line stays plain JSON.
        Console.InputEncoding=new UTF8Encoding(false); Console.OutputEncoding=new UTF8Encoding(false);
        // The finally releases the key, certificate, session and library; logout is attempted only
        // if this process logged in, and its errors are ignored.
        try {
            string line; while((line=Console.ReadLine())!=null) {
                // The length is checked before deserializing so an oversized line is rejected
                // without being parsed.
                try { if(line.Length>json.MaxJsonLength)throw new Exception("Solicitação A3 excede 1 MB."); var req=json.Deserialize<Dictionary<string,object>>(line); string a=S(req,"action");
                    if(a=="list") {Reply(new {ok=true,results=ListCerts(req)});break;}
                    if(a=="open"&&cert==null){Open(Obj(req,"descriptor"));Reply(new {ok=true,result=View(cert,descriptor),chain=PublicChain()});continue;}
                    if(a=="sign"&&cert!=null){Reply(new {ok=true,signature=Convert.ToBase64String(Sign(req))});continue;}
                    throw new Exception("Operação A3 inválida.");
                } catch(Exception ex){Reply(new {ok=false,error=SafeError(ex)});return 1;}
            } return 0;
        } finally { if(rsa!=null)rsa.Dispose(); if(cert!=null)cert.Dispose(); if(session!=null){if(loggedIn)try{session.Logout();}catch{} session.Dispose();} if(lib!=null)lib.Dispose(); }
    }
}

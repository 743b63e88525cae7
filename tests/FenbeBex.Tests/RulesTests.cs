/*
 * Tests command verification, backup zipping and config persistence through the connector's own
 * classes. Signed builds an envelope whose RequestHash is the SHA-256 hex of the body. It signs
 * the pipe-joined command id, connector uid, expiry and hash with an ECDSA key read from a PEM
 * file in the test output folder, so each test can alter one part at a time. The backup test
 * builds a temporary folder tree, zips it with a password and reopens it with SharpZipLib. The
 * config test saves and loads through the shared config folder.
 */
using System.IO;
using System.Text;
using FenbeBex.Config;
using FenbeBex.Protocol;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

// Every test shares the one config folder that XDG_CONFIG_HOME names, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeBex.Tests;

/// <summary>The rules that command processing and settings rest on.</summary>
public class RulesTests
{
    private const string Uid = "conn-1";

    /// <summary>Signs as the gateway stand-in does, with its development private key.</summary>
    private static Envelope Signed(string body, string? expiresAt = null, string uid = Uid)
    {
        // The hash covers the UTF-8 bytes of the body, so a test that edits Payload must recompute
        // RequestHash as well, as the tampering case does.
        var env = new Envelope { CommandId = 7, Type = "ping", Payload = body, ExpiresAt = expiresAt, RequestHash = CommandVerifier.Sha256Hex(Encoding.UTF8.GetBytes(body)) };
        var keys = (AsymmetricCipherKeyPair)new PemReader(File.OpenText(Path.Combine(AppContext.BaseDirectory, "dev_private.pem"))).ReadObject();
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, keys.Private);
        // A null expiry interpolates as an empty string, so a command with no expiry signs as
        // "7|conn-1||" followed by the hash.
        var canonical = Encoding.UTF8.GetBytes($"{env.CommandId}|{uid}|{expiresAt}|{env.RequestHash}");
        signer.BlockUpdate(canonical, 0, canonical.Length);
        env.Signature = Convert.ToBase64String(signer.GenerateSignature());
        return env;
    }

    [Fact]
    public void Verifier_accepts_only_an_intact_command_signed_for_this_connector()
    {
        var verifier = new CommandVerifier();
        Assert.Equal(VerifyResult.Ok, verifier.Verify(Signed("{}"), Uid));

        // Payload and hash change together and stay consistent, so only the signature, which still
        // covers the old hash, can reject this envelope.
        var changed = Signed("{}");
        changed.Payload = "{\"x\":1}";
        changed.RequestHash = CommandVerifier.Sha256Hex(Encoding.UTF8.GetBytes(changed.Payload));
        Assert.Equal(VerifyResult.SignatureInvalid, verifier.Verify(changed, Uid));

        // Signed for uid "other", so the canonical text the verifier rebuilds with conn-1 no
        // longer matches.
        Assert.Equal(VerifyResult.SignatureInvalid, verifier.Verify(Signed("{}", uid: "other"), Uid));

        var garbled = Signed("{}");
        // A signature that fails Base64 decoding must come back as SignatureInvalid rather than
        // surface as an exception.
        garbled.Signature = "not base64!";
        Assert.Equal(VerifyResult.SignatureInvalid, verifier.Verify(garbled, Uid));
    }

    [Fact]
    public void Verifier_reports_a_past_expiry_and_ignores_an_unparsable_one()
    {
        var verifier = new CommandVerifier();
        Assert.Equal(VerifyResult.Expired, verifier.Verify(Signed("{}", "2020-01-01T00:00:00Z"), Uid));
        // An expiry that does not parse is treated as absent, so the command still verifies.
        Assert.Equal(VerifyResult.Ok, verifier.Verify(Signed("{}", "soon"), Uid));
    }

    [Fact]
    public void Backup_zip_holds_the_folder_and_opens_only_with_the_password()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "Company.900"), "books");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "Tran.900"), "vouchers");

        var zip = BackupZipper.Create(99, dir, "s3cret");
        // Size and Sha256 must describe the file exactly as written, which the test checks by
        // reading it back from disk.
        Assert.Equal(new FileInfo(zip.Path).Length, zip.Size);
        Assert.Equal(CommandVerifier.Sha256Hex(File.ReadAllBytes(zip.Path)), zip.Sha256);

        using (var locked = new ZipFile(zip.Path))
        {
            // Without a password, reading the first byte of an entry throws, which shows the
            // entries are encrypted.
            Assert.Throws<ZipException>(() => locked.GetInputStream(locked.GetEntry("Company.900")).ReadByte());
        }
        using var opened = new ZipFile(zip.Path) { Password = "s3cret" };
        // Entry names keep the subfolder and use forward slashes, so the nested file is found as
        // sub/Tran.900.
        Assert.Equal("vouchers", new StreamReader(opened.GetInputStream(opened.GetEntry("sub/Tran.900"))).ReadToEnd());
        BackupZipper.TryDelete(zip.Path);
    }

    [Fact]
    public void Config_saves_and_loads_back_with_defaults_for_a_blank_host_and_zero_port()
    {
        ConfigStore.Save(new ConnectorConfig
        {
            Environment = ConnectorEnvironment.Dev, NotificationsEnabled = false, TallyHost = "tally-pc", TallyPort = 9100,
            TallyDataPath = "/data/tally", AccessToken = "tok", ConnectorUid = Uid,
        });
        var loaded = ConfigStore.Load();
        Assert.Equal((ConnectorEnvironment.Dev, false, "tally-pc", 9100, "/data/tally", "tok", Uid),
            (loaded.Environment, loaded.NotificationsEnabled, loaded.TallyHost, loaded.TallyPort, loaded.TallyDataPath, loaded.AccessToken, loaded.ConnectorUid));

        // Every other field is left at its default here; only the fallbacks for the host and port
        // are checked.
        ConfigStore.Save(new ConnectorConfig { TallyHost = " ", TallyPort = 0 });
        loaded = ConfigStore.Load();
        Assert.Equal(("localhost", 9000), (loaded.TallyHost, loaded.TallyPort));
    }
}

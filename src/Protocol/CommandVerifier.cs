using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using FenbeBex.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace FenbeBex.Protocol;

/// <summary>
/// Verifies the request_hash and ECDSA P-256 signature of a routing envelope against the
/// embedded Zalralio public key.
/// </summary>
public sealed class CommandVerifier
{
    /// <summary>
    /// Loaded once in the constructor. A missing resource, a malformed PEM or one that holds no EC
    /// public key throws, so construction fails rather than verifying with no key. BouncyCastle
    /// verifies because Mono has no ECDSA.
    /// </summary>
    private readonly ECPublicKeyParameters _publicKey;

    public CommandVerifier()
    {
        var pem = LoadEmbeddedPublicKeyPem();
        _publicKey = new PemReader(new StringReader(pem)).ReadObject() as ECPublicKeyParameters
            ?? throw new InvalidOperationException("Embedded ec_public.pem holds no EC public key.");
    }

    public VerifyResult Verify(Envelope env, string connectorUid)
    {
        // 1. request_hash integrity — independent of the private key.
        var computedHash = Sha256Hex(Encoding.UTF8.GetBytes(env.Body));
        // Compared case-insensitively, so uppercase hex from the server matches the lowercase
        // output of Sha256Hex. A mismatch is reported as SignatureInvalid; there is no separate
        // verdict for it.
        if (!string.Equals(computedHash, env.RequestHash, StringComparison.OrdinalIgnoreCase))
        {
            FileLog.Warn($"Command #{env.CommandId}: request_hash mismatch (expected {env.RequestHash}, got {computedHash})");
            return VerifyResult.SignatureInvalid;
        }

        // 2. ECDSA signature over the delimited envelope string.
        //    expires_at is SEALED in the signature: "" when absent.
        var expiresAt = env.ExpiresAt ?? "";
        // The caller's connectorUid is sealed, not env.ConnectorUid, so a command signed for
        // another connector fails verification. For example, id 42, uid "abc", no expiry and hash
        // h give "42|abc||h".
        var canonical = $"{env.CommandId}|{connectorUid}|{expiresAt}|{env.RequestHash}";
        var canonicalBytes = Encoding.UTF8.GetBytes(canonical);

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(env.Signature);
        }
        catch (FormatException)
        {
            FileLog.Warn($"Command #{env.CommandId}: signature is not valid base64");
            return VerifyResult.SignatureInvalid;
        }

        bool good;
        try
        {
            // Only DER-encoded signatures are accepted; a raw r||s signature returns false or
            // throws.
            var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
            verifier.Init(false, _publicKey);
            verifier.BlockUpdate(canonicalBytes, 0, canonicalBytes.Length);
            good = verifier.VerifySignature(signature);
        }
        catch (Exception ex)
        {
            FileLog.Warn($"Command #{env.CommandId}: ECDSA verify threw: {ex.Message}");
            return VerifyResult.SignatureInvalid;
        }

        if (!good)
        {
            FileLog.Warn($"Command #{env.CommandId}: ECDSA signature invalid");
            return VerifyResult.SignatureInvalid;
        }

        // 3. expiry.
        if (!string.IsNullOrEmpty(expiresAt)
            && DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires)
            && expires < DateTimeOffset.UtcNow)
        {
            // Reached only when expires_at parses and lies in the past. An unparsable value counts
            // as no expiry, and a timestamp without an offset is read as UTC. Expiry is checked
            // after the signature, so a forged expired command reports SignatureInvalid.
            FileLog.Warn($"Command #{env.CommandId}: expired at {expiresAt}");
            return VerifyResult.Expired;
        }

        return VerifyResult.Ok;
    }

    public static string Sha256Hex(byte[] data)
    {
        var hash = SHA256.HashData(data);
        var sb = new StringBuilder(hash.Length * 2);
        // Always 64 lowercase hex characters.
        foreach (var b in hash) { sb.Append(b.ToString("x2")); }
        return sb.ToString();
    }

    private static string LoadEmbeddedPublicKeyPem()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Suffix match, because manifest resource names carry a namespace prefix. The first match
        // wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("ec_public.pem", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Embedded ec_public.pem not found in assembly.");
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Could not open embedded ec_public.pem.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

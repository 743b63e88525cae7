/*
 * Holds the agent's runtime settings and derives the API base URL, the local server URL and the
 * pairing state from them. DataProtection wraps the Windows DPAPI calls in crypt32 through
 * P/Invoke. It turns a string into base64 ciphertext that only the same Windows user account can
 * decrypt, and turns that ciphertext back into the string. ConfigStore uses it to keep the access
 * token encrypted on disk.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FenbeBex.Config;

/// <summary>
/// Every member is a string, enum, int or bool, so the memberwise Clone gives a copy that can be
/// changed without affecting the original.
/// </summary>
public sealed class ConnectorConfig
{
    public ConnectorEnvironment Environment { get; set; } = ConnectorEnvironment.Production;
    public const string ProductionUrl = "https://connector.zalralio.example";
    public const string DevUrl = "http://localhost/git_projects/zalralio.example/connector_api/public/";

    public bool NotificationsEnabled { get; set; } = true;
    public string TallyHost { get; set; } = "localhost";
    public int TallyPort { get; set; } = 9000;
    /// <summary>Tally data directory. Null = not detected.</summary>
    public string? TallyDataPath { get; set; }
    /// <summary>Long-lived bearer token minted at pairing. Null = not paired.</summary>
    public string? AccessToken { get; set; }
    /// <summary>Connector UID this agent reports as.</summary>
    public string? ConnectorUid { get; set; }
    public string? ConnectorName { get; set; }
    public string? TokenExpiresAt { get; set; }

    public string ApiBaseUrl => Environment == ConnectorEnvironment.Dev ? DevUrl : ProductionUrl;
    /// <summary>Always true — a connector only ever talks to the hosted server.</summary>
    public bool IsConfigured => true;
    /// <summary>
    /// Pairing needs both a non-blank token and a non-blank UID. A token alone does not count.
    /// </summary>
    public bool IsPaired => !string.IsNullOrWhiteSpace(AccessToken) && !string.IsNullOrWhiteSpace(ConnectorUid);
    public string TallyUrl => $"http://{TallyHost}:{TallyPort}/";

    public ConnectorConfig Clone() => (ConnectorConfig)MemberwiseClone();
}

public enum ConnectorEnvironment
{
    Production,
    Dev,
}

/// <summary>Minimal DPAPI (CurrentUser scope) wrapper via crypt32.dll.</summary>
internal static class DataProtection
{
    /// <summary>
    /// With this flag DPAPI fails instead of showing a prompt, which an agent running in the tray
    /// could not answer.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Sequential layout matches the native structure: a byte count followed by a pointer to the
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved,
        IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved,
        IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static string Protect(string plaintext)
    {
        // Protect encodes with UTF-8 and Unprotect decodes with UTF-8, so any string round-trips
        // unchanged.
        var input = System.Text.Encoding.UTF8.GetBytes(plaintext);
        var protectedBytes = Transform(input, protect: true);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string protectedBase64)
    {
        // Text that is not valid base64 throws FormatException here. ConfigStore.Load catches it
        // and treats the token as unreadable.
        var protectedBytes = Convert.FromBase64String(protectedBase64);
        var plain = Transform(protectedBytes, protect: false);
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    private static byte[] Transform(byte[] input, bool protect)
    {
        var inBlob = new DATA_BLOB();
        var outBlob = new DATA_BLOB();
        try
        {
            // The native call reads the input through a pointer, so the managed bytes are copied
            // into unmanaged memory first.
            inBlob.pbData = Marshal.AllocHGlobal(input.Length);
            inBlob.cbData = input.Length;
            Marshal.Copy(input, 0, inBlob.pbData, input.Length);

            // No entropy is passed, so decryption depends only on the current user's DPAPI keys.
            // The "FenbeBex" string is stored inside the ciphertext as its description.
            bool ok = protect
                ? CryptProtectData(ref inBlob, "FenbeBex", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);
            // GetLastWin32Error returns the real native error code only because both imports set
            // SetLastError = true.
            if (!ok)
                throw new InvalidOperationException("DPAPI operation failed (win32 " + Marshal.GetLastWin32Error() + ")");

            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            if (inBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(inBlob.pbData);
            // DPAPI allocates the output buffer, which must be freed with LocalFree, while the
            // input buffer came from AllocHGlobal. Both frees run in finally, so neither buffer
            // leaks when the call fails.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}

/*
 * Persists ConnectorConfig as indented JSON in a per-user application-data folder. Save maps the
 * config onto the private Persisted shape, encrypts the access token with DataProtection and
 * overwrites the file. Load reverses this: it reads Persisted, decrypts the token, falls back to
 * the plaintext field, and replaces blank or out-of-range values with defaults. Neither method
 * throws. Load returns a default ConnectorConfig on any failure, and Save only logs.
 */
using System;
using System.IO;
using System.Text.Json;
using FenbeBex.Logging;

namespace FenbeBex.Config;

/// <summary>Loads/saves DPAPI-protected JSON config under %APPDATA%\ZalralioBiz\Connector.</summary>
public static class ConfigStore
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalralioBiz", "Connector");
    private static readonly string FilePath = Path.Combine(Dir, "config.json");
    /// <summary>
    /// WhenWritingNull leaves null properties out of the file, so a file written by Save holds at
    /// most one of AccessTokenProtected and AccessTokenPlain.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static string DataDirectory => Dir;

    public static ConnectorConfig Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new ConnectorConfig();
            var json = File.ReadAllText(FilePath);
            // A file that contains only the JSON literal null deserializes to null, which is
            // replaced by a Persisted holding default values.
            var persisted = JsonSerializer.Deserialize<Persisted>(json, JsonOpts) ?? new Persisted();

            string? token = null;
            if (!string.IsNullOrEmpty(persisted.AccessTokenProtected))
            {
                try
                {
                    token = DataProtection.Unprotect(persisted.AccessTokenProtected);
                }
                catch (Exception ex)
                {
                    FileLog.Warn("Could not unprotect token: " + ex.Message);
                }
            }
            // The token is still null here when there was no protected value or when decryption
            // failed. In either case the plaintext field, if present, is used.
            if (token == null)
                token = persisted.AccessTokenPlain; // fallback if DPAPI is unavailable in this session

            // Only "Dev" selects Dev, compared without regard to case. Any other text, including
            // an unknown name, maps to Production.
            var env = string.Equals(persisted.Environment, ConnectorEnvironment.Dev.ToString(), StringComparison.OrdinalIgnoreCase)
                ? ConnectorEnvironment.Dev : ConnectorEnvironment.Production;
            // Defaults are applied here: a blank host becomes "localhost", a port of 0 or below
            // becomes 9000, and a blank data path becomes null.
            return new ConnectorConfig
            {
                Environment = env,
                NotificationsEnabled = persisted.NotificationsEnabled,
                TallyHost = string.IsNullOrWhiteSpace(persisted.TallyHost) ? "localhost" : persisted.TallyHost,
                TallyPort = persisted.TallyPort <= 0 ? 9000 : persisted.TallyPort,
                TallyDataPath = string.IsNullOrWhiteSpace(persisted.TallyDataPath) ? null : persisted.TallyDataPath,
                AccessToken = token,
                ConnectorUid = persisted.ConnectorUid,
                ConnectorName = persisted.ConnectorName,
                TokenExpiresAt = persisted.TokenExpiresAt,
            };
        }
        catch (Exception ex)
        {
            FileLog.Error("Failed to load config; using defaults", ex);
            // Malformed JSON or an unreadable file ends here. The caller then sees an unpaired
            // default config.
            return new ConnectorConfig();
        }
    }

    public static void Save(ConnectorConfig config)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var persisted = new Persisted
            {
                Environment = config.Environment.ToString(),
                NotificationsEnabled = config.NotificationsEnabled,
                TallyHost = config.TallyHost,
                TallyPort = config.TallyPort,
                TallyDataPath = config.TallyDataPath,
                ConnectorUid = config.ConnectorUid,
                ConnectorName = config.ConnectorName,
                TokenExpiresAt = config.TokenExpiresAt,
            };
            // A null or empty token writes neither token field, so the next Load gives a null
            // AccessToken and IsPaired is false.
            if (!string.IsNullOrEmpty(config.AccessToken))
            {
                try
                {
                    persisted.AccessTokenProtected = DataProtection.Protect(config.AccessToken);
                }
                catch (Exception ex)
                {
                    FileLog.Warn("DPAPI protect failed; storing token in plaintext: " + ex.Message);
                    persisted.AccessTokenPlain = config.AccessToken;
                }
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(persisted, JsonOpts));
        }
        catch (Exception ex)
        {
            FileLog.Error("Failed to save config", ex);
        }
    }

    /// <summary>
    /// JsonOpts sets no naming policy, so the JSON keys are these property names unchanged. The
    /// initializers supply the values for keys missing from the file.
    /// </summary>
    private sealed class Persisted
    {
        public string Environment { get; set; } = ConnectorEnvironment.Production.ToString();
        public bool NotificationsEnabled { get; set; } = true;
        public string TallyHost { get; set; } = "localhost";
        public int TallyPort { get; set; } = 9000;
        public string? TallyDataPath { get; set; }
        public string? AccessTokenProtected { get; set; }
        public string? AccessTokenPlain { get; set; }
        public string? ConnectorUid { get; set; }
        public string? ConnectorName { get; set; }
        public string? TokenExpiresAt { get; set; }
    }
}

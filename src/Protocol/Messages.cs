using System.Text.Json.Serialization;

namespace FenbeBex.Protocol;

/// <summary>One command from GET /commands.</summary>
public sealed class Envelope
{
    /// <summary>
    /// Used in the result URL and sealed as the first field of the signed string.
    /// </summary>
    [JsonPropertyName("command_id")] public long CommandId { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("purpose")] public string? Purpose { get; set; }
    [JsonPropertyName("connector_uid")] public string ConnectorUid { get; set; } = "";

    /// <summary>For tally_request: the exact signed Tally XML (byte string).</summary>
    [JsonPropertyName("request_xml")] public string? RequestXml { get; set; }

    /// <summary>For ping / update_connector: a small canonical string (not Tally XML).</summary>
    [JsonPropertyName("payload")] public string? Payload { get; set; }

    /// <summary>
    /// Hex SHA-256 of the UTF-8 bytes of Body; either letter case verifies.
    /// </summary>
    [JsonPropertyName("request_hash")] public string RequestHash { get; set; } = "";
    [JsonPropertyName("signing_key_version")] public int SigningKeyVersion { get; set; }
    /// <summary>
    /// 0 when absent. Passed unchanged to the Tally probe and client.
    /// </summary>
    [JsonPropertyName("timeout_seconds")] public int TimeoutSeconds { get; set; }
    /// <summary>
    /// Absent or null is sealed as "" and means the command never expires.
    /// </summary>
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }

    /// <summary>base64(ECDSA P-256 DER signature) over the delimited envelope string.</summary>
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    /// <summary>The bytes to verify/hash/execute: request_xml for tally_request, payload otherwise.</summary>
    public string Body => Type == "tally_request" ? (RequestXml ?? "") : (Payload ?? "");
}

/// <summary>GET /commands response body.</summary>
public sealed class PollResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("commands")] public List<Envelope> Commands { get; set; } = new();
    [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
}

/// <summary>Token block as delivered by pair / heartbeat.</summary>
public sealed class TokenDto
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("token_type")] public string? TokenType { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }
}

/// <summary>Connector identity returned by the pair response.</summary>
public sealed class ConnectorDto
{
    [JsonPropertyName("connector_uid")] public string? ConnectorUid { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("signing_key_version")] public int SigningKeyVersion { get; set; }
}

/// <summary>POST /pair response.</summary>
public sealed class PairResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("connector")] public ConnectorDto? Connector { get; set; }
    [JsonPropertyName("token")] public TokenDto? Token { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>POST /heartbeat response.</summary>
public sealed class HeartbeatResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("token")] public TokenDto? Token { get; set; }
    [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
}

/// <summary>POST /commands/{id}/result response.</summary>
public sealed class ResultResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("command_id")] public long CommandId { get; set; }
    [JsonPropertyName("outcome")] public string? Outcome { get; set; }
    /// <summary>
    /// false when absent, so tally_request keeps its outbox file unless the server confirms the
    /// hash.
    /// </summary>
    [JsonPropertyName("sha256_verified")] public bool Sha256Verified { get; set; }
    [JsonPropertyName("connector_response_id")] public long? ConnectorResponseId { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

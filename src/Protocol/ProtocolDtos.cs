/*
 * Defines the JSON shapes for the list of companies the agent has synced. JsonPropertyName maps
 * each snake_case key to a property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenbeBex.Protocol;

/// <summary>A Tally company the agent has synced before.</summary>
public sealed class SyncedCompanyDto
{
    /// <summary>
    /// Name defaults to "", so it is never null even when the key is absent.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("guid")]
    public string? Guid { get; set; }

    [JsonPropertyName("sync_status")]
    public string? SyncStatus { get; set; }

    [JsonPropertyName("from_date")]
    public string? FromDate { get; set; }

    [JsonPropertyName("to_date")]
    public string? ToDate { get; set; }

    [JsonPropertyName("last_synced_at")]
    public string? LastSyncedAt { get; set; }
}

public sealed class CompaniesResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// Companies defaults to an empty list when the key is missing.
    /// </summary>
    [JsonPropertyName("companies")]
    public List<SyncedCompanyDto> Companies { get; set; } = new();
}

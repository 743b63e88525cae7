/*
 * Carries a copy of the connector's status to the UI, taken under the worker's lock so all fields
 * match one moment. StateText turns each known state into a display label.
 */
using System;

namespace FenbeBex.Worker;

/// Immutable snapshot of connector status for the UI.
public sealed class StatusSnapshot
{
    public required ConnectorState State { get; init; }
    public required string Message { get; init; }
    public DateTime? LastPollUtc { get; init; }
    public string? LastCommandInfo { get; init; }
    public string? ConnectorName { get; init; }
    public string? ConnectorUid { get; init; }
    public bool IsPaired { get; init; }
    public bool IsConfigured { get; init; }

    /// <summary>
    /// Any state not listed falls back to its enum name.
    /// </summary>
    public string StateText => State switch
    {
        ConnectorState.NotConfigured => "Not configured",
        ConnectorState.NeedsPairing => "Needs pairing",
        ConnectorState.Connecting => "Connecting…",
        ConnectorState.Online => "Online",
        ConnectorState.TallyUnreachable => "Tally unreachable",
        ConnectorState.Error => "Connection error",
        ConnectorState.Stopped => "Stopped",
        _ => State.ToString()
    };
}

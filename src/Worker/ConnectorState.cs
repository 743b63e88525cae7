namespace FenbeBex.Worker;

/// <summary>High-level mode shown in the tray tooltip / ongoing notification.</summary>
public enum ConnectorState
{
    // Each value's integer comes from its declaration order.
    NotConfigured,
    NeedsPairing,
    Connecting,
    Online,
    TallyUnreachable,
    Error,
    Stopped,
}

/*
 * Tracks launched processes: each LaunchRecord describes one launch, and LaunchRegistryDocument
 * keeps the list under its own schema version, starting at 2.
 */
namespace BlendDock.Core.Models;

public sealed class LaunchRecord
{
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Process IDs can be reused once a process exits, so ProcessStartUtc is kept alongside
    /// ProcessId.
    /// </summary>
    public int ProcessId { get; set; }
    public DateTimeOffset ProcessStartUtc { get; set; }
    public Guid? OriginProjectId { get; set; }
    public string ExecutablePath { get; set; } = string.Empty;
    public string BridgeSessionId { get; set; } = string.Empty;
    public string BridgeToken { get; set; } = string.Empty;
    public long BridgeSequence { get; set; }
}

public sealed class LaunchRegistryDocument
{
    public const int CurrentSchemaVersion = 2;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public List<LaunchRecord> Launches { get; set; } = [];
}

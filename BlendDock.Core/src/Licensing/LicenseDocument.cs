namespace BlendDock.Core.Licensing;

/// <summary>
/// The persisted license record.
/// </summary>
public sealed class LicenseDocument
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A record stored without SchemaVersion reads as current, since the initializer stays when the
    /// key is absent.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// The full Gumroad key exactly as typed.
    /// </summary>
    public string? LicenseKey { get; set; }

    /// <summary>
    /// The instance this install activated against.
    /// </summary>
    public string? InstanceId { get; set; }

    public string? ProductId { get; set; }

    /// <summary>
    /// Pretty name for the UI. <b>Never the thing that grants Pro</b> —
    /// that's <see cref="Edition"/>. Names are marketing copy and change;
    /// identity shouldn't.
    /// </summary>
    public string? ProductName { get; set; }

    /// <summary>
    /// The tier this key grants.
    /// </summary>
    public Edition Edition { get; set; } = Edition.Basic;

    /// <summary>
    /// Both timestamps remain null in a newly created record.
    /// </summary>
    public DateTimeOffset? ActivatedAt { get; set; }

    public DateTimeOffset? LastConfirmedAt { get; set; }

    public string? ServiceRoot { get; set; }
}

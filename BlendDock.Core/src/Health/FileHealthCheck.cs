/*
 * Record pairing a check's label and display value with a tone.
 */
namespace BlendDock.Core.Health;

public sealed record FileHealthCheck(string Label, string Value, FileHealthCheckTone Tone);

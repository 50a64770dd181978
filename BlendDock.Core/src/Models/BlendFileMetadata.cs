/*
 * Carries one file's metadata and unpacks its integer format code into a version.
 */
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Models;

public sealed record BlendFileMetadata(
    string FilePath,
    int FormatVersionCode,
    int FileSubversion,
    string? BuildHash,
    bool IsCompressed,
    DateTimeOffset LastModifiedUtc)
{
    /// <summary>
    /// A code of 402 gives version 4.2.0.
    /// </summary>
    public BlenderVersion FormatVersion => new(FormatVersionCode / 100, FormatVersionCode % 100, 0);

    public string FormatVersionText => FormatVersion.Family;
}

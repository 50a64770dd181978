namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// Raised when a file's data-blocks could not be listed.
/// </summary>
public sealed class BlendAssetIndexException(string message) : Exception(message);

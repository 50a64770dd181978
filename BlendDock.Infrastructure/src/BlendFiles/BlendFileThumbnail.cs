using System.IO.Compression;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>A raw BGRA8 preview whose pixel bytes have already been decompressed.</summary>
public sealed record BlendFileThumbnail(int Width, int Height, byte[] BgraPixels);

/*
 * Rejects any download address that is not an absolute HTTPS URI whose host is in a fixed set of
 * Blender hosts.
 */
using System.Collections.Generic;

namespace BlendDock.Infrastructure.Catalog;

public static class OfficialUriPolicy
{
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "www.blender.org",
        "download.blender.org",
        "builder.blender.org",
        "cdn.builder.blender.org"
    };

    public static void EnsureAllowed(Uri uri)
    {
        // IdnHost is the ASCII form of the host, and it is matched case-insensitively.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !Hosts.Contains(uri.IdnHost))
            throw new InvalidOperationException($"Non-official Blender download address was rejected: {uri}");
    }
}

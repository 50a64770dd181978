/*
 * Exposes the product version as text, resolved once at type initialization from the
 * informational-version attribute or, failing that, the assembly version.
 */
using System;
using System.Reflection;

namespace BlendDock.Core
{
    public static class ProductIdentity
    {
        public static string InformationalVersion { get; } = ResolveInformationalVersion();

        private static string ResolveInformationalVersion()
        {
            var informational = typeof(ProductIdentity).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Drops build metadata after the first '+', so "1.4.0+abc" yields "1.4.0".
                return informational!.Split('+', 2)[0];
            }

            return typeof(ProductIdentity).Assembly.GetName().Version?.ToString(3) ?? "Unknown";
        }
    }
}

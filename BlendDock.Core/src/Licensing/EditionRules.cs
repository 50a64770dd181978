using System.Text.RegularExpressions;

namespace BlendDock.Core.Licensing;

/// <summary>
/// Single source of truth for what each edition allows and how the portal's
/// product names map to editions. Gumroad product IDs aren't stored yet, so
/// the name-based fallback is what actually runs out of the box.
/// </summary>
public static partial class EditionRules
{
    /// <summary>Projects that the Basic edition can hold.</summary>
    public const int BasicProjectLimit = 3;

    /// <summary>
    /// Known Gumroad product IDs mapped to the edition they grant. Matching
    /// by ID beats matching by name because names are marketing copy, not a
    /// contract, and can change between releases.
    /// </summary>
    public static IReadOnlyDictionary<string, Edition> KnownProductIds { get; } =
        new Dictionary<string, Edition>(StringComparer.Ordinal);

    /// <summary>
    /// How many projects this edition can add, or <see langword="null"/> when
    /// the limit doesn't exist. Pure so it can be tested without a store.
    /// </summary>
    public static int? ProjectLimit(Edition edition) =>
        edition == Edition.Basic ? BasicProjectLimit : null;

    /// <summary>
    /// Pure and static so the limit stays testable without a store or a UI.
    /// </summary>
    public static bool CanAddProject(Edition edition, int existingProjects) =>
        ProjectLimit(edition) is not { } limit || existingProjects < limit;

    /// <summary>
    /// Every other value, including undefined enum values, displays as Basic.
    /// </summary>
    public static string DisplayName(Edition edition) => edition switch
    {
        Edition.Pro => "Pro",
        Edition.Studio => "Studio",
        _ => "Basic",
    };

    /// <summary>
    /// Maps a product ID or name to an edition. <see langword="null"/> means
    /// the product doesn't appear to be a BlendDock license — a display name
    /// without a tier — which is distinct from the tier being unknown.
    /// </summary>
    public static Edition? FromProduct(string? productId, string? productName)
    {
        // IDs compare ordinally, so case must match exactly. A blank ID goes straight to name
        // matching.
        if (!string.IsNullOrWhiteSpace(productId)
            && KnownProductIds.TryGetValue(productId, out var known))
        {
            // A known ID wins even when the name would suggest another tier.
            return known;
        }

        // Without a known ID and with no usable name, nothing marks this as a license product.
        if (string.IsNullOrWhiteSpace(productName))
        {
            return null;
        }

        // Studio first: "BlendDock Studio" doesn't contain "Pro", so order
        // only matters for safety if a product is ever named "Pro Studio".
        if (StudioWord().IsMatch(productName))
        {
            // A name such as "Studio Pro Bundle" also lands here.
            return Edition.Studio;
        }

        // Word boundaries let "BlendDock Pro" match but not "Professional" or "Prod". Any name
        // matching neither word returns null.
        return ProWord().IsMatch(productName) ? Edition.Pro : null;
    }

    // Word-boundary match, case-insensitive. "BlendDock Basic" maps to null
    // on purpose: the Basic tier is the absence of a license, and a product
    // line typed as Basic shouldn't silently unlock features.
    [GeneratedRegex(@"\bstudio\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StudioWord();

    /// <summary>
    /// This uses the same options as StudioWord, so both tiers match regardless of case and current
    /// culture.
    /// </summary>
    [GeneratedRegex(@"\bpro\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProWord();
}

/*
 * Extension helpers on LicenseDocument that report whether a paid key is activated and mask the
 * key for display.
 */
namespace BlendDock.Core.Licensing;

public static class LicenseDocumentExtensions
{
    public static bool IsActivated(this LicenseDocument document)
    {
        return document.Edition != Edition.Basic &&
               !string.IsNullOrWhiteSpace(document.LicenseKey) &&
               !string.IsNullOrWhiteSpace(document.InstanceId);
    }

    public static string MaskedKey(this LicenseDocument document)
    {
        if (string.IsNullOrWhiteSpace(document.LicenseKey))
        {
            return string.Empty;
        }

        // Keys of four characters or fewer are shown whole. Longer keys keep only their last four,
        // e.g. "ABCD-1234" gives "•••• 1234".
        return document.LicenseKey.Length <= 4
            ? document.LicenseKey
            : $"•••• {document.LicenseKey[^4..]}";
    }
}

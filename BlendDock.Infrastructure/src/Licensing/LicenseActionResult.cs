/*
 * Carries whether a license action succeeded, plus an accompanying message.
 */
namespace BlendDock.Infrastructure.Licensing;

public sealed record LicenseActionResult(bool Succeeded, string Message);

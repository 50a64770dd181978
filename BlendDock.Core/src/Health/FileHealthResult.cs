/*
 * Health outcome: a severity, title, description and the list of checks behind it.
 */
using System.Collections.Generic;

namespace BlendDock.Core.Health;

public sealed record FileHealthResult(
    FileHealthSeverity Severity,
    string Title,
    string Description,
    IReadOnlyList<FileHealthCheck> Checks);

/*
 * Enum of three update check outcomes: up to date, available, failed.
 */
using BlendDock.Core.Models;

using System.Net.Http.Json;
using System.Text.Json;

namespace BlendDock.Infrastructure.Updates;

public enum AppUpdateCheckOutcome
{
    UpToDate,
    Available,
    Failed
}

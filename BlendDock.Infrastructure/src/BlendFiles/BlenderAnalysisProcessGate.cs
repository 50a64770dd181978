/*
 * A single-slot semaphore shared process-wide, admitting one holder at once.
 */
using System.Threading;

namespace BlendDock.Infrastructure.BlendFiles;

internal static class BlenderAnalysisProcessGate
{
    public static SemaphoreSlim Instance { get; } = new(1, 1);
}

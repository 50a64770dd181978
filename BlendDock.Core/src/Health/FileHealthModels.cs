/*
 * Display tones and an ordered severity scale, from Healthy 0 to Problem 2.
 */
namespace BlendDock.Core.Health;

public enum FileHealthCheckTone
{
    Neutral,
    Healthy,
    Warning,
    Problem,
}

public enum FileHealthSeverity
{
    Healthy = 0,
    Warning = 1,
    Problem = 2,
}

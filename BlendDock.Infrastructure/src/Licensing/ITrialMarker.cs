/*
 * Reads a stored trial start time, possibly null, and writes one.
 */
using System;

namespace BlendDock.Infrastructure.Licensing;

public interface ITrialMarker
{
    DateTimeOffset? Read();
    void Write(DateTimeOffset startedAt);
}

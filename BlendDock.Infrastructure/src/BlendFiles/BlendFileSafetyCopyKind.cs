
/*
 * Enum of three safety-copy kinds: open as copy, backup, restore as copy.
 */
using System.Text.Json;

namespace BlendDock.Infrastructure.BlendFiles;

public enum BlendFileSafetyCopyKind
{
    OpenAsCopy,
    Backup,
    RestoreAsCopy
}

/*
 * Bundles a file's family key and name with an optional sequence number, which counts only when
 * HasSequence is true.
 */
namespace BlendDock.Infrastructure.Projects;

internal readonly record struct IncrementalFileIdentity(
    string FamilyKey,
    string FamilyName,
    bool HasSequence,
    long Sequence);

/*
 * Holds a repair plan for one disk as a list of per-chunk items, each flagged repairable or not;
 * both counts walk Items again on every read.
 */
using System.Text.Json;

namespace BelviFen.Recovery;

public sealed record RepairPlanItem(
    string Key,
    long ChunkIndex,
    RecoveryProblemKind Problem,
    RepairSourceKind Source,
    string ExpectedSha256,
    string? ObservedRevision,
    string? SourceRevision,
    string Description,
    bool IsRepairable);

public sealed record RepairPlan(
    Guid PlanId,
    Guid DiskId,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<RepairPlanItem> Items)
{
    public int RepairableCount => Items.Count(item => item.IsRepairable);
    public int UnrecoverableCount => Items.Count(item => !item.IsRepairable);
}

namespace BelviFen.Recovery;
using BelviFen.Storage.Chunk;public sealed record IncompleteRepairTransaction(Guid PlanId,string Path,RepairTransactionState State,string Error);

/*
 * Command-line tool that asks a management service, through ManagementPipeClient, for its disk
 * list and starts a recovery scan, full verification, repair or VHDX export on one disk. RunAsync
 * checks the arguments, fetches the disks, resolves the target by id or display name, and sends
 * the matching begin request. WaitForOperationAsync then polls the started operation until it
 * finishes and turns the outcome into the exit code. Exit codes are 0 for success, 1 for failure
 * or any exception, 2 for usage errors, 3 for a blocked repair and 4 for a repair dry run.
 */
using BelviFen.Management;
using BelviFen.Storage.Chunk;

return await Program.RunAsync(args);

internal partial class Program
{
    internal static async Task<int> RunAsync(string[] args)
    {
        // Every command needs at least three tokens, so shorter input prints usage and exits with
        // 2 before contacting the service.
        if (args.Length < 3)
        {
            PrintUsage();
            return 2;
        }

        var client = new ManagementPipeClient("BelviFen.Management");
        try
        {
            // The disk list is fetched before the command word is checked, so even an unknown
            // command contacts the service, and a failure here ends in the catch with exit 1.
            var disks = await client.SendAsync<object, ManagementDiskView[]>("ListDisks", new { });
            if (args[0].Equals("recovery", StringComparison.OrdinalIgnoreCase))
            {
                // For recovery, args[1] is the subcommand, so the disk is taken from args[2].
                var disk = ResolveDisk(disks, args[2]);
                if (args[1].Equals("scan", StringComparison.OrdinalIgnoreCase))
                    return await WaitForOperationAsync(client, "BeginRecoveryScan",
                        new IntegrityScanRequest(disk.Configuration.DiskId, IntegrityScanMode.Quick));
                // verify runs the same begin request as scan, only with Full instead of Quick
                // mode.
                if (args[1].Equals("verify", StringComparison.OrdinalIgnoreCase))
                    return await WaitForOperationAsync(client, "BeginRecoveryScan",
                        new IntegrityScanRequest(disk.Configuration.DiskId, IntegrityScanMode.Full));
                if (args[1].Equals("repair", StringComparison.OrdinalIgnoreCase))
                {
                    var plan = await client.SendAsync<AnalyzeRepairRequest, BelviFen.Recovery.RepairPlan>(
                        "AnalyzeRepair", new AnalyzeRepairRequest(disk.Configuration.DiskId));
                    Console.WriteLine($"Plan {plan.PlanId}: repairable={plan.RepairableCount}, unrecoverable={plan.UnrecoverableCount}");
                    foreach (var item in plan.Items) Console.WriteLine($"{item.Key} {item.Problem} source={item.Source} repairable={item.IsRepairable}");
                    // An empty plan means nothing to repair and returns 0 without needing --yes.
                    if (plan.Items.Count == 0) return 0;
                    // Any unrecoverable item blocks the run with exit 3, and this check comes
                    // before --yes, so confirming cannot override it.
                    if (plan.UnrecoverableCount > 0) { Console.Error.WriteLine("Naprawa zablokowana: plan zawiera UNRECOVERABLE."); return 3; }
                    // --yes is searched for among all arguments, not at a fixed position; without
                    // it the printed plan is only a dry run and the exit code is 4.
                    if (!args.Contains("--yes", StringComparer.OrdinalIgnoreCase)) { Console.Error.WriteLine("To był dry-run. Dodaj --yes, aby wykonać pokazany plan."); return 4; }
                    // The repair is executed by PlanId, tying it to the plan just printed.
                    return await WaitForOperationAsync(client, "BeginRepair",
                        new ExecuteRepairRequest(disk.Configuration.DiskId, plan.PlanId));
                }
            }

            // A recovery command with an unknown subcommand falls through to here and ends in
            // usage.
            if (args[0].Equals("export-vhdx", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length < 3) { PrintUsage(); return 2; }
                var disk = ResolveDisk(disks, args[1]);
                return await WaitForOperationAsync(client, "BeginExportVhdx",
                    new ExportVhdxRequest(disk.Configuration.DiskId, Path.GetFullPath(args[2]), true));
            }

            PrintUsage();
            return 2;
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }

    /// <summary>
    /// The begin reply supplies only the OperationId. Progress is polled every 500 ms until the
    /// state leaves Running, then 0 means Completed and 1 any other end state, or a completed scan
    /// whose report found problems (each damaged chunk is named).
    /// </summary>
    internal static async Task<int> WaitForOperationAsync<T>(ManagementPipeClient client, string name, T request)
    {
        var operation = await client.SendAsync<T, ManagementOperationProgress>(name, request);
        while (true)
        {
            // The first poll is sent right after the begin reply, with no delay.
            operation = await client.SendAsync<object, ManagementOperationProgress>(
                "GetOperationProgress", new { operation.OperationId });
            // The carriage return rewrites the same console line, and the trailing spaces clear
            // leftovers from a longer earlier message.
            Console.Write($"\r{operation.Message} {operation.ChunksChecked}/{operation.ChunksTotal}        ");
            if (operation.State != ManagementOperationState.Running) break;
            await Task.Delay(500);
        }
        Console.WriteLine();
        if (operation.IntegrityReport is { Success: false } report)
        {
            foreach (var issue in report.Issues) Console.Error.WriteLine($"{issue.Key}: {issue.State} {issue.Message}");
            return 1;
        }
        if (operation.State == ManagementOperationState.Completed) return 0;
        // TechnicalDetails is preferred, with Message used when it is null.
        Console.Error.WriteLine(operation.TechnicalDetails ?? operation.Message);
        return 1;
    }

    internal static ManagementDiskView ResolveDisk(IEnumerable<ManagementDiskView> disks, string value)
    {
        // A value that parses as a Guid is looked up only by id, never by name; no match gives
        // KeyNotFoundException.
        if (Guid.TryParse(value, out var id)) return disks.SingleOrDefault(item => item.Configuration.DiskId == id) ?? throw new KeyNotFoundException("Nie znaleziono diskId.");
        // Names must match the whole display name, ignoring case.
        var matches = disks.Where(item => string.Equals(item.Configuration.DisplayName, value, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Zero matches and more than one match both fail, so a name shared by two disks must be
        // given as its diskId.
        if (matches.Length != 1) throw new InvalidOperationException(matches.Length == 0 ? "Nie znaleziono dysku o podanej nazwie." : "Nazwa dysku jest niejednoznaczna; użyj diskId.");
        return matches[0];
    }

    internal static void PrintUsage() => Console.WriteLine("""
        belvifen recovery scan <diskId|name>
        belvifen recovery verify <diskId|name>
        belvifen recovery repair <diskId|name> [--yes]
        belvifen export-vhdx <diskId|name> <file.vhdx>
        """);
}

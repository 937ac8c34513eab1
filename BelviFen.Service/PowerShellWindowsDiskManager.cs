/*
 * Drives the Windows iSCSI initiator and the Windows storage stack by building PowerShell scripts
 * and running each one in its own powershell.exe through RunAsync. Caller strings go into
 * single-quoted PowerShell literals after Q doubles their quotes. Results come back as BELVIFEN_
 * marker text on standard output, which the C# side checks with ordinal Contains, or as markers
 * thrown to standard error, which RunAsync turns into exceptions. ConnectTargetAsync needs the
 * target already discovered through a portal, and the disk probes and offline switching need a
 * connected session for the IQN. Formatting and letter assignment take the identity
 * WaitForDiskAsync resolved and recheck its serial first. Several callers catch TimeoutException
 * from RunAsync to retry or re-verify.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BelviFen.Service;

public sealed class PowerShellWindowsDiskManager(Action<string> log) : BelviFen.Management.IWindowsDiskManager
{
    /// <summary>
    /// The administrator check throws BELVIFEN_ELEVATION_REQUIRED, which RunAsync maps to
    /// UnauthorizedAccessException. The service is started only when its status is not Running, so
    /// repeated calls are harmless. No timeout is passed, so only the token can stop the process.
    /// </summary>
    public Task EnsureIscsiServiceAsync(CancellationToken ct = default) => RunAsync(
"$identity=[Security.Principal.WindowsIdentity]::GetCurrent(); $principal=[Security.Principal.WindowsPrincipal]::new($identity); if(-not $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)){throw 'BELVIFEN_ELEVATION_REQUIRED'}; $service=Get-Service -Name MSiSCSI -ErrorAction Stop; if($service.Status -ne 'Running'){Start-Service -Name MSiSCSI -ErrorAction Stop}", ct);
    public async Task EnsurePortalAsync(string address, int port, CancellationToken ct = default)
    {
        // Matches portals on both address and port: no match creates the portal, one match
        // refreshes it, and more than one throws BELVIFEN_AMBIGUOUS_PORTAL. RunAsync does not map
        // that marker, so it ends as the generic InvalidOperationException. A failed refresh is
        // swallowed and reported through the refresh marker. The last output line is every
        // discovered target IQN, sorted, deduplicated and comma-joined; for example, two targets a
        // and b give "a,b".
        var result = await RunAsync($"$p=@(Get-IscsiTargetPortal | Where-Object {{$_.TargetPortalAddress -eq '{Q(address)}' -and $_.TargetPortalPortNumber -eq {port}}}); " +
            "if($p.Count -gt 1){throw 'BELVIFEN_AMBIGUOUS_PORTAL'}; $refresh='created'; " +
            $"if($p.Count -eq 0){{New-IscsiTargetPortal -TargetPortalAddress '{Q(address)}' -TargetPortalPortNumber {port} -ErrorAction Stop | Out-Null}} " +
            "else {$refresh='updated'; try {$p[0] | Update-IscsiTargetPortal -ErrorAction Stop | Out-Null} catch {$refresh='existing-update-failed'}}; Write-Output ('BELVIFEN_PORTAL_REFRESH=' + $refresh); (@(Get-IscsiTarget | Select-Object -ExpandProperty NodeAddress | Sort-Object -Unique) -join ',')", ct).ConfigureAwait(false);
        // A failed refresh of an existing portal is not fatal. Connection still depends on the
        // exact IQN being discovered and on the login being confirmed afterwards.
        if (result.Contains("BELVIFEN_PORTAL_REFRESH=existing-update-failed", StringComparison.Ordinal))
        {
            log($"Existing iSCSI portal {address}:{port} could not be refreshed; continuing with exact-IQN discovery and fresh-login validation.");
        }
        // The trimmed result holds both the refresh marker line and the IQN list, so both appear
        // in this log entry.
        log($"iSCSI discovery refreshed: portal={address}:{port}, targets={result.Trim()}");
    }
    /// <summary>
    /// A target missing from Get-IscsiTarget throws BELVIFEN_TARGET_NOT_DISCOVERED. Existing
    /// sessions for the IQN are disconnected one by one by session identifier. If there are no
    /// sessions but the target still reports IsConnected, it is disconnected by node address
    /// instead. These disconnect errors are ignored, and a poll every 250 ms for up to 10 s must
    /// then see nothing left. The target is then re-read and logged in, non-persistent and reported
    /// to PnP, and a second 10 s poll must see a connected session or target. The 35 s limit covers
    /// both polls plus the login.
    /// </summary>
    public async Task ConnectTargetAsync(string targetIqn, string address, int port, CancellationToken ct = default)
    {
        var output = await RunAsync(
            "$iqn='" + Q(targetIqn) + "'; $t=@(Get-IscsiTarget | Where-Object {$_.NodeAddress -eq $iqn} | Select-Object -First 1); if($t.Count -eq 0){throw 'BELVIFEN_TARGET_NOT_DISCOVERED'}; " +
            "$stale=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq $iqn}); $targetConnected=@(Get-IscsiTarget | Where-Object {$_.NodeAddress -eq $iqn -and $_.IsConnected}); $reconciled=$false; " +
            "if($stale.Count -gt 0){foreach($session in $stale){Disconnect-IscsiTarget -NodeAddress $iqn -SessionIdentifier $session.SessionIdentifier -Confirm:$false -ErrorAction SilentlyContinue | Out-Null}; $reconciled=$true} elseif($targetConnected.Count -gt 0){Disconnect-IscsiTarget -NodeAddress $iqn -Confirm:$false -ErrorAction SilentlyContinue | Out-Null; $reconciled=$true}; " +
            "$deadline=[DateTime]::UtcNow.AddSeconds(10); do {$remainingSessions=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq $iqn}); $remainingTargets=@(Get-IscsiTarget | Where-Object {$_.NodeAddress -eq $iqn -and $_.IsConnected}); if($remainingSessions.Count -eq 0 -and $remainingTargets.Count -eq 0){break}; Start-Sleep -Milliseconds 250} while([DateTime]::UtcNow -lt $deadline); if($remainingSessions.Count -gt 0 -or $remainingTargets.Count -gt 0){throw 'BELVIFEN_STALE_ISCSI_SESSION_COULD_NOT_BE_DISCONNECTED'}; $t=@(Get-IscsiTarget | Where-Object {$_.NodeAddress -eq $iqn} | Select-Object -First 1); $t[0] | Connect-IscsiTarget -TargetPortalAddress '" + Q(address) +
            "' " +
            $"-TargetPortalPortNumber {port} -IsPersistent $false -ReportToPnP $true -ErrorAction Stop | Out-Null; " +
            "$deadline=[DateTime]::UtcNow.AddSeconds(10); do {$connectedSession=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq $iqn -and $_.IsConnected}); $connectedTarget=@(Get-IscsiTarget | Where-Object {$_.NodeAddress -eq $iqn -and $_.IsConnected}); if($connectedSession.Count -gt 0 -or $connectedTarget.Count -gt 0){break}; Start-Sleep -Milliseconds 250} while([DateTime]::UtcNow -lt $deadline); if($connectedSession.Count -eq 0 -and $connectedTarget.Count -eq 0){throw 'BELVIFEN_ISCSI_LOGIN_NOT_CONFIRMED'}; if($reconciled){'BELVIFEN_STALE_SESSION_RECONCILED'} else {'BELVIFEN_ISCSI_CONNECTED'}",
            ct, TimeSpan.FromSeconds(35)).ConfigureAwait(false);
        // Only the reconcile path is logged; a plain first login produces no log line here.
        if (output.Contains("BELVIFEN_STALE_SESSION_RECONCILED", StringComparison.Ordinal))
        {
            log($"Stale Windows iSCSI session reconciled for target {targetIqn}; fresh login confirmed.");
        }
    }
    /// <summary>
    /// Each round tries two probes, and both return JSON only when a connected session exists for
    /// the IQN and exactly one disk has the trimmed serial. Otherwise the output is empty and the
    /// round retries. The first probe reads Win32_DiskDrive, using Index as the number and Model as
    /// the name. The second uses Get-Disk. Probe timeouts are logged and skipped. A nonzero exit
    /// from a probe is not caught and ends the wait with RunAsync's exception.
    /// </summary>
    public async Task<BelviFen.Management.WindowsDiskIdentity> WaitForDiskAsync(BelviFen.Management.DiskConfiguration disk, TimeSpan timeout, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            string? json = null;
            try
            {
                json = await RunAsync(
                    "$s=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq '" + Q(disk.TargetIqn) + "' -and $_.IsConnected});" +
                    " if($s.Count -ge 1){$d=@(Get-CimInstance Win32_DiskDrive -ErrorAction SilentlyContinue | Where-Object {(([string]$_.SerialNumber).Trim()) -eq '" + Q(disk.DeviceSerial) + "'}); if($d.Count -eq 1){[pscustomobject]@{Number=[int]$d[0].Index;SerialNumber=$d[0].SerialNumber;FriendlyName=$d[0].Model;TargetIqn='" + Q(disk.TargetIqn) + "'} | ConvertTo-Json -Compress}}",
                    ct, ProbeTimeout(deadline)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                log($"Windows disk probe by active IQN and stable serial {disk.DeviceSerial} timed out.");
            }
            if (!string.IsNullOrWhiteSpace(json))
            {
                log("Windows disk resolved through active IQN and unique stable serial.");
                return ParseIdentity(json);
            }
            // Once the deadline has passed, the second probe is skipped, because ProbeTimeout
            // would have no time left to give it.
            if (DateTime.UtcNow >= deadline) break;
            try
            {
                json = await RunAsync(
                    "$s=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq '" + Q(disk.TargetIqn) + "' -and $_.IsConnected});" +
                    " if($s.Count -ge 1){$d=@(Get-Disk -ErrorAction SilentlyContinue | Where-Object {(([string]$_.SerialNumber).Trim()) -eq '" + Q(disk.DeviceSerial) + "'}); if($d.Count -eq 1){[pscustomobject]@{Number=$d[0].Number;SerialNumber=$d[0].SerialNumber;FriendlyName=$d[0].FriendlyName;TargetIqn='" + Q(disk.TargetIqn) + "'} | ConvertTo-Json -Compress}}",
                    ct, ProbeTimeout(deadline)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                log($"Windows disk probe by stable serial {disk.DeviceSerial} timed out.");
            }
            if (!string.IsNullOrWhiteSpace(json))
            {
                log($"Windows disk resolved through unique stable serial {disk.DeviceSerial}.");
                return ParseIdentity(json);
            }
            var delay = deadline - DateTime.UtcNow;
            // Sleeps 750 ms or whatever time is left, whichever is shorter. For example, with 400
            // ms left it sleeps 400 ms, the loop condition then fails, and the TimeoutException
            // below is thrown.
            if (delay > TimeSpan.Zero) await Task.Delay(delay < TimeSpan.FromMilliseconds(750) ? delay : TimeSpan.FromMilliseconds(750), ct).ConfigureAwait(false);
            // Clears the result so the next round starts from null rather than from this round's
            // empty output.
            json = null;
        }
        throw new TimeoutException("Windows nie utworzył jednoznacznego urządzenia BelviFen w wymaganym czasie.");
    }
    /// <summary>
    /// Caps a single probe at 15 s while staying inside the overall deadline. With 40 s left the
    /// probe gets 15 s; with 6 s left it gets 6 s.
    /// </summary>
    private static TimeSpan ProbeTimeout(DateTime deadline)
    {
        var remaining = deadline - DateTime.UtcNow;
        return remaining < TimeSpan.FromSeconds(15) ? remaining : TimeSpan.FromSeconds(15);
    }
    /// <summary>
    /// The JSON keys written by the probes match DiskDto's property names exactly, so the default
    /// case-sensitive deserialization binds them. The trimmed name is split at its first space. For
    /// example, "ABC Virtual Disk" gives "ABC" and "Virtual Disk", and a name without a space gives
    /// the whole name and an empty string. A null serial or IQN becomes an empty string.
    /// </summary>
    private static BelviFen.Management.WindowsDiskIdentity ParseIdentity(string json)
    {
        var dto = JsonSerializer.Deserialize<DiskDto>(json.Trim());
        var name = dto.FriendlyName?.Trim() ?? string.Empty;
        var separator = name.IndexOf(' ');
        return new BelviFen.Management.WindowsDiskIdentity(dto.Number, dto.SerialNumber?.Trim() ?? string.Empty, separator < 0 ? name : name[..separator], separator < 0 ? string.Empty : name[(separator + 1)..], dto.TargetIqn ?? string.Empty);
    }
    /// <summary>
    /// Re-reads the disk by number and requires the same trimmed serial, so a disk number now held
    /// by another device is refused. Only RAW disks are touched. The disk is brought online and
    /// made writable, then initialized as GPT, given one maximum-size partition with the letter,
    /// and formatted as NTFS with the label BelviFen. No timeout is passed, so only the token stops
    /// it.
    /// </summary>
    public Task InitializeAndFormatAsync(BelviFen.Management.WindowsDiskIdentity identity, char driveLetter, BelviFen.Management.DiskInitializationAuthorization authorization, CancellationToken ct = default)
    {
        var sn = Q(identity.SerialNumber);
        // Upper-casing makes, for example, 'e' become 'E', so the script and all later comparisons
        // use the same letter.
        var letter = char.ToUpperInvariant(driveLetter);
        return RunAsync(
            $"$d=Get-Disk -Number {identity.DiskNumber} -ErrorAction Stop; " +
            $"if($d.SerialNumber.Trim() -ne '{sn}'){{throw 'Disk identity changed'}}; " +
            "if($d.PartitionStyle -ne 'RAW'){throw 'Refusing to initialize a non-RAW disk'}; $d | Set-Disk -IsOffline $false -ErrorAction Stop; $d | Set-Disk -IsReadOnly $false -ErrorAction Stop; " +
            $"$p=$d | Initialize-Disk -PartitionStyle GPT -PassThru -ErrorAction Stop | New-Partition -UseMaximumSize -DriveLetter {letter} -ErrorAction Stop; " +
            "$p | Format-Volume -FileSystem NTFS -NewFileSystemLabel 'BelviFen' -Confirm:$false -ErrorAction Stop | Out-Null", ct);
    }
    /// <summary>
    /// A quick check first returns early when the letter is already on this disk; if that check
    /// times out, assignment goes ahead anyway. The assignment script requires exactly one
    /// non-reserved, non-empty partition and fails if the letter belongs to a partition on another
    /// disk. It changes the letter only when it differs, then confirms the letter on this disk. On
    /// a 60 s timeout the process is killed, but the change may still have applied, so the result
    /// is re-verified for up to 45 s.
    /// </summary>
    public async Task AssignDriveLetterAsync(BelviFen.Management.WindowsDiskIdentity identity, char driveLetter, CancellationToken ct = default)
    {
        var serial = Q(identity.SerialNumber);
        var letter = char.ToUpperInvariant(driveLetter);
        try
        {
            if (await IsDriveLetterAssignedToDiskAsync(identity.DiskNumber, serial, letter, ct).ConfigureAwait(false))
            {
                log($"Drive letter {letter}: already assigned to verified BelviFen disk {identity.DiskNumber}.");
                return;
            }
        }
        catch (TimeoutException)
        {
            log($"Drive letter {letter}: initial state probe timed out; continuing with verified assignment.");
        }
        try
        {
            var output = await RunAsync(
                $"$d=Get-Disk -Number {identity.DiskNumber} -ErrorAction Stop; if($d.SerialNumber.Trim() -ne '{serial}'){{throw 'Disk identity changed'}}; " +
                "if($d.IsOffline){$d | Set-Disk -IsOffline $false -ErrorAction Stop; $d=Get-Disk -Number $d.Number -ErrorAction Stop}; $p=@(Get-Partition -DiskNumber $d.Number -ErrorAction SilentlyContinue | Where-Object {$_.Type -ne 'Reserved' -and $_.Size -gt 0}); " +
                "if($p.Count -eq 0){throw 'BELVIFEN_EXISTING_DISK_HAS_NO_DATA_PARTITION'}; if($p.Count -ne 1){throw 'Expected exactly one data partition'}; " +
                $"$occupied=@(Get-Partition -DriveLetter {letter} -ErrorAction SilentlyContinue); " +
                "if($occupied.Count -gt 0 -and -not ($occupied | Where-Object {$_.DiskNumber -eq $d.Number})){throw 'BELVIFEN_DRIVE_LETTER_IN_USE'}; " +
                $"if($p[0].DriveLetter -ne '{letter}'){{$p[0] | Set-Partition -NewDriveLetter {letter} -ErrorAction Stop}}; " +
                $"$confirmed=@(Get-Partition -DiskNumber $d.Number -ErrorAction Stop | Where-Object {{$_.DriveLetter -eq '{letter}'}}); " +
                "if($confirmed.Count -ne 1){throw 'BELVIFEN_DRIVE_LETTER_NOT_CONFIRMED'}; 'BELVIFEN_DRIVE_LETTER_OK'",
                ct, TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            // The exit code alone is not trusted; the script must also have reached its final
            // marker.
            if (!output.Contains("BELVIFEN_DRIVE_LETTER_OK", StringComparison.Ordinal))
                throw new InvalidOperationException($"Windows nie potwierdził litery {letter}: w wyniku operacji przypisania.");
            log($"Drive letter {letter}: assigned to verified BelviFen disk {identity.DiskNumber}.");
        }
        catch (TimeoutException timeout)
        {
            if (await WaitForDriveLetterAsync(identity.DiskNumber, serial, letter, TimeSpan.FromSeconds(45), ct).ConfigureAwait(false))
            {
                log($"Drive letter {letter}: verified on BelviFen disk {identity.DiskNumber} after Storage/CIM timeout.");
                return;
            }
            throw new TimeoutException($"Windows nie potwierdził przypisania litery {letter}: do właściwego dysku BelviFen.", timeout);
        }
    }
    /// <summary>
    /// Returns true on the first successful check. Each check may take up to 10 s, check timeouts
    /// are ignored, and pauses between checks last at most 1 s. It returns false once the deadline
    /// passes; other exceptions propagate.
    /// </summary>
    private async Task<bool> WaitForDriveLetterAsync(int diskNumber, string serial, char letter, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await IsDriveLetterAssignedToDiskAsync(diskNumber, serial, letter, ct).ConfigureAwait(false)) return true;
            }
            catch (TimeoutException) { }
            var delay = deadline - DateTime.UtcNow;
            if (delay > TimeSpan.Zero) await Task.Delay(delay < TimeSpan.FromSeconds(1) ? delay : TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
        return false;
    }
    /// <summary>
    /// The serial must already be escaped by Q, as AssignDriveLetterAsync passes it. A missing
    /// disk, a serial mismatch, or anything other than exactly one partition with the letter
    /// produces no output, so the result is false rather than an error.
    /// </summary>
    private async Task<bool> IsDriveLetterAssignedToDiskAsync(int diskNumber, string serial, char letter, CancellationToken ct)
    {
        var output = await RunAsync(
            $"$d=Get-Disk -Number {diskNumber} -ErrorAction SilentlyContinue; " +
            $"if($null -ne $d -and $d.SerialNumber.Trim() -eq '{serial}'){{" +
            $"$p=@(Get-Partition -DiskNumber {diskNumber} -ErrorAction SilentlyContinue | Where-Object {{$_.DriveLetter -eq '{letter}'}}); " +
            "if($p.Count -eq 1){'BELVIFEN_DRIVE_LETTER_OK'}}",
            ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        return output.Trim().Equals("BELVIFEN_DRIVE_LETTER_OK", StringComparison.Ordinal);
    }

    /// <summary>
    /// Takes the disk offline through its session before the target is disconnected.
    /// </summary>
    public Task PrepareForDisconnectAsync(BelviFen.Management.DiskConfiguration disk, CancellationToken ct = default)
        => SetDiskOfflineStateAsync(disk, offline: true, ct);

    public Task RestoreAfterCancelledDisconnectAsync(BelviFen.Management.DiskConfiguration disk, CancellationToken ct = default)
        => SetDiskOfflineStateAsync(disk, offline: false, ct);

    /// <summary>
    /// With no connected session this succeeds without doing anything. Two or more sessions throw
    /// BELVIFEN_AMBIGUOUS_SESSION, and exactly one is disconnected by its session identifier.
    /// </summary>
    public Task DisconnectTargetAsync(string targetIqn, CancellationToken ct = default) => RunAsync(
            "$s=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq '" + Q(targetIqn) + "' -and $_.IsConnected}); " +
            "if($s.Count -gt 1){throw 'BELVIFEN_AMBIGUOUS_SESSION'}; if($s.Count -eq 1){Disconnect-IscsiTarget -NodeAddress '" + Q(targetIqn) + "' -SessionIdentifier $s[0].SessionIdentifier -Confirm:$false -ErrorAction Stop}", ct, TimeSpan.FromSeconds(20));
    /// <summary>
    /// The disk is located only through the single connected session for the IQN, and then checked
    /// against the configured serial. Set-Disk runs only when the current state differs, so
    /// repeating a call changes nothing. The value is the PowerShell literal $true or $false. None
    /// of these markers are mapped in RunAsync, so failures surface as the generic
    /// InvalidOperationException with standard error logged.
    /// </summary>
    private Task SetDiskOfflineStateAsync(BelviFen.Management.DiskConfiguration disk, bool offline, CancellationToken ct)
    {
        var sn = Q(disk.DeviceSerial);
        var value = offline ? "$true" : "$false";
        return RunAsync(
            "$s=@(Get-IscsiSession | Where-Object {$_.TargetNodeAddress -eq '" + Q(disk.TargetIqn) + "' -and $_.IsConnected}); if($s.Count -ne 1){throw 'BELVIFEN_AMBIGUOUS_SESSION'}; " +
            "$d=@(Get-Disk -iSCSISession $s[0] -ErrorAction Stop); if($d.Count -ne 1){throw 'BELVIFEN_AMBIGUOUS_DISK'}; if($d[0].SerialNumber.Trim() -ne '" + sn + "'){throw 'BELVIFEN_DISK_IDENTITY_CHANGED'}; " +
            $"if($d[0].IsOffline -ne {value}){{$d[0] | Set-Disk -IsOffline {value} -ErrorAction Stop}}", ct, TimeSpan.FromSeconds(30));
    }
    /// <summary>
    /// Runs one script in a new powershell.exe and returns its standard output. A non-zero exit
    /// becomes an exception. Known BELVIFEN_* markers in standard error map to specific exception
    /// types and messages; anything else becomes a generic InvalidOperationException. With no
    /// timeout, only the caller's token can stop the process.
    /// </summary>
    private async Task<string> RunAsync(string script, CancellationToken ct, TimeSpan? timeout = null)
    {
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-Command");
        // Prepending ErrorActionPreference Stop turns cmdlet errors into terminating ones, so a
        // failing step ends the script with a nonzero exit instead of continuing.
        startInfo.ArgumentList.Add("$ErrorActionPreference='Stop'; " + script);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Nie można uruchomić PowerShell.");
        using var timeoutCts = timeout is null ? null : new CancellationTokenSource(timeout.Value);
        // The linked token fires on either caller cancellation or the timeout, and is used for
        // both the stream reads and the wait.
        using var linkedCts = timeoutCts is null ? CancellationTokenSource.CreateLinkedTokenSource(ct) : CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // Both streams start draining before the wait for exit, so the child cannot stall on a
        // full output pipe.
        var outputTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
        var errorTask = process.StandardError.ReadToEndAsync(linkedCts.Token);
        // Only a timeout without caller cancellation becomes a TimeoutException. Caller
        // cancellation and any other failure kill the process and rethrow as they are.
        try { await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (timeoutCts?.IsCancellationRequested == true && !ct.IsCancellationRequested)
        {
            TryKill(process);
            log($"Windows disk operation timeout after {timeout!.Value.TotalSeconds:0} s");
            throw new TimeoutException($"Operacja Microsoft iSCSI nie zakończyła się w ciągu {timeout.Value.TotalSeconds:0} sekund.");
        }
        catch { TryKill(process); throw; }
        var output = await outputTask.ConfigureAwait(false); var error = await errorTask.ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            log("Windows disk operation failed: " + error.Trim());
            // Markers are tested in this order, and the first one found in standard error decides
            // the exception. Standard output is discarded on failure.
            if (error.Contains("BELVIFEN_ELEVATION_REQUIRED", StringComparison.Ordinal))
                throw new UnauthorizedAccessException("BelviFen.Service nie ma uprawnień administratora wymaganych do zarządzania Microsoft iSCSI. Uruchom usługę jako Windows Service na koncie LocalSystem albo uruchom proces testowy jako administrator.");
            if (error.Contains("BELVIFEN_TARGET_NOT_DISCOVERED", StringComparison.Ordinal))
                throw new InvalidOperationException("Microsoft iSCSI Initiator nie odnalazł targetu BelviFen po odświeżeniu portalu localhost. Sprawdź log discovery zawierający listę wykrytych IQN.");
            if (error.Contains("BELVIFEN_EXISTING_DISK_HAS_NO_DATA_PARTITION", StringComparison.Ordinal))
                throw new InvalidOperationException("Podłączony istniejący BelviFen storage nie zawiera partycji danych. Zabezpieczenie zabrania jego automatycznej inicjalizacji lub formatowania. Nowy dysk utwórz w pustym folderze przez workflow Create new disk.");
            if (error.Contains("BELVIFEN_DRIVE_LETTER_IN_USE", StringComparison.Ordinal))
                throw new InvalidOperationException("Wybrana litera dysku jest już używana przez inne urządzenie. Wybierz inną literę w konfiguracji BelviFen.");
            throw new InvalidOperationException("Operacja Windows Disk/iSCSI nie powiodła się. Szczegóły zapisano w logu.");
        }
        return output;
    }
    /// <summary>
    /// Kills the whole process tree and ignores errors, such as the process exiting between the
    /// check and the kill.
    /// </summary>
    private static void TryKill(Process process) { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } }
    /// <summary>
    /// Doubles single quotes for a PowerShell single-quoted literal; for example, a'b becomes a''b.
    /// The result is only valid inside single quotes.
    /// </summary>
    private static string Q(string value) => value.Replace("'", "''", StringComparison.Ordinal);
    private sealed record DiskDto(int Number, string SerialNumber, string FriendlyName, string TargetIqn);
}

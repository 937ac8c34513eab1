/*
 * Makes sure the local Windows service runs and its management pipe answers with a compatible
 * protocol before the desktop app proceeds. EnsureReadyAsync first tries to start the service
 * directly. If that is refused for lack of rights, it relaunches this executable elevated with
 * ElevatedHelperArgument and waits for it to exit. RunElevatedHelperAsync performs the same start
 * and returns 0 only when the service is Running, the exit code that relaunch check requires. A
 * pipe probe is then retried on transport errors only, and the two exception types let callers
 * tell an outdated service from a cancelled UAC prompt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using BelviFen.Management;

namespace BelviFen.Desktop;

internal static class ServiceStartupCoordinator
{
    internal const string ElevatedHelperArgument = "--start-service-elevated";

    public static async Task EnsureReadyAsync(Action<string> report,
        CancellationToken cancellationToken = default)
    {
        report("Sprawdzanie usługi BelviFen...");
        using (var service = new ServiceController("BelviFen"))
        {
            // Set in the catch so the elevated path runs after it; errors that do not need
            // elevation propagate unchanged.
            bool startupDenied = false;
            try
            {
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Running)
                {
                    report("Uruchamianie usługi BelviFen...");
                    await StartAndWaitAsync(service, cancellationToken).ConfigureAwait(true);
                }
            }
            catch (Exception error) when (RequiresElevation(error))
            {
                startupDenied = true;
            }

            if (startupDenied)
            {
                report("Oczekiwanie na zgodę administratora (UAC)...");
                await StartUsingElevatedHelperAsync(cancellationToken).ConfigureAwait(true);
                // ServiceController caches Status, so it must be refreshed after the helper
                // process has changed it.
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Running)
                    throw new InvalidOperationException(
                        "Pomocnik UAC zakończył pracę, ale usługa BelviFen nie jest uruchomiona.");
            }
        }

        // SCM can report Running before the named-pipe listener is ready, so only
        // transport-readiness failures are retried.
        report("Ładowanie konfiguracji...");
        var client = new ManagementPipeClient("BelviFen.Management");
        Exception? last = null;
        // Up to 20 attempts with a 500 ms pause after each transport failure, about 10 s of
        // waiting; compatibility and other errors leave the loop at once.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                report("Sprawdzanie dysków...");
                // The result is discarded; the call only proves that the pipe answers.
                await client.SendAsync<object, ManagementDiskView[]>("ListDisks", new { }, cancellationToken);
                ManagementApiInfo apiInfo;
                // A service too old to know GetManagementApiInfo rejects it as an unknown
                // operation, and that is turned into a compatibility failure instead of being
                // retried.
                try { apiInfo = await client.SendAsync<object, ManagementApiInfo>("GetManagementApiInfo", new { }, cancellationToken); }
                catch (ManagementException error) when (error.Message.Contains("Nieznana operacja", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ServiceCompatibilityException(
                        "Zainstalowana usługa BelviFen jest starsza niż aplikacja Desktop. Zaktualizuj i uruchom ponownie usługę.", error);
                }
                const int RequiredManagementProtocolVersion = 14;
                // E.g. a service reporting 13 is rejected; 14 or higher passes.
                if (apiInfo.ProtocolVersion < RequiredManagementProtocolVersion)
                    throw new ServiceCompatibilityException(
                        $"Usługa BelviFen używa protokołu management {apiInfo.ProtocolVersion}, a Desktop wymaga {RequiredManagementProtocolVersion}.");
                return;
            }
            catch (Exception error) when (error is IOException or System.TimeoutException)
            {
                last = error;
                await Task.Delay(500, cancellationToken);
            }
        }
        throw new InvalidOperationException(
            "Usługa działa, ale interfejs zarządzania nie odpowiada.", last);
    }

    internal static async Task<int> RunElevatedHelperAsync()
    {
        try
        {
            using var service = new ServiceController("BelviFen");
            service.Refresh();
            if (service.Status != ServiceControllerStatus.Running)
                await StartAndWaitAsync(service, CancellationToken.None).ConfigureAwait(true);
            // Reads the status refreshed above or inside StartAndWaitAsync; any exception also
            // gives 1, which the launching side treats as failure.
            return service.Status == ServiceControllerStatus.Running ? 0 : 1;
        }
        catch
        {
            return 1;
        }
    }

    private static async Task StartUsingElevatedHelperAsync(CancellationToken cancellationToken)
    {
        string executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Nie można ustalić ścieżki BelviFen.Desktop.exe.");
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };
        info.ArgumentList.Add(ElevatedHelperArgument);
        try
        {
            using var helper = Process.Start(info)
                ?? throw new InvalidOperationException("Nie udało się uruchomić pomocnika UAC.");
            // Cancelling the token ends this wait but does not stop the helper process.
            await helper.WaitForExitAsync(cancellationToken).ConfigureAwait(true);
            if (helper.ExitCode != 0)
                throw new InvalidOperationException("Nie udało się uruchomić usługi BelviFen z uprawnieniami administratora.");
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            // This native code is treated as a declined UAC prompt and gets its own exception
            // type, so the error window can offer to show the prompt again.
            throw new ServiceElevationCancelledException(
                "Anulowano zgodę UAC. Usługa BelviFen nie została uruchomiona.", error);
        }
    }

    private static Task StartAndWaitAsync(ServiceController service, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // A service already starting, e.g. right after logon, refuses another Start as
            // already running, so only its end is waited for.
            if (service.Status != ServiceControllerStatus.StartPending) service.Start();
            // Throws System.ServiceProcess.TimeoutException if Running is not reached within 20 s;
            // the final Refresh leaves Status current for the caller.
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            service.Refresh();
        }, cancellationToken);

    private static bool RequiresElevation(Exception error)
    {
        // Walks the inner-exception chain because ServiceController.Start reports a denial wrapped
        // in InvalidOperationException; native code 5 counts the same as
        // UnauthorizedAccessException.
        for (Exception? current = error; current != null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException) return true;
            if (current is Win32Exception { NativeErrorCode: 5 }) return true;
        }
        return false;
    }
}

/// <summary>
/// Marks a service whose management protocol is older than required; StartupErrorWindow shows it as
/// an update message.
/// </summary>
internal sealed class ServiceCompatibilityException : InvalidOperationException
{
    public ServiceCompatibilityException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

/// <summary>
/// Marks a declined UAC prompt so StartupErrorWindow can explain it and offer another try.
/// </summary>
internal sealed class ServiceElevationCancelledException : InvalidOperationException
{
    public ServiceElevationCancelledException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

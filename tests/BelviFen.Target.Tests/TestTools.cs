using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BelviFen.Target.Tests;

/// <summary>Loopback ports and command-line tools; BelviFen.Service.Tests links this file too.</summary>
internal static class TestTools
{
    /// <summary>A loopback port free at the time of the call.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Runs the tool for up to 30 seconds, asserts it exited with 0 and returns its output and error text.</summary>
    public static async Task<string> RunAsync(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var error = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill();
            throw;
        }
        var text = await output + await error;
        Assert.True(process.ExitCode == 0, $"{tool} exited with {process.ExitCode}: {text}");
        return text;
    }
}

/*
 * Runs the built BelviFen.Target program as a child process with a config file and reads what it
 * prints. RunAsync writes config.json into a temp working directory, so relative paths in the
 * config resolve there, and stops the program once it reports that it is listening. The test tries
 * an unknown storage type, a file disk and a local chunk disk, checking the exit code or output
 * and the files created.
 */
using System.Diagnostics;
using System.Text;

namespace BelviFen.Target.Tests;

/// <summary>The BelviFen.Target program opens the storage its config file names, or stops with exit code 1.</summary>
public sealed class TargetConfigTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("belvifen-target-config-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ProgramOpensFileAndLocalChunkStorageAndRefusesAnUnknownType()
    {
        // An unknown type makes the program exit with code 1 and name that type.
        var (exitCode, output) = await RunAsync("""{ "Storage": { "Type": "Tape" } }""");
        Assert.Equal(1, exitCode);
        Assert.Contains("Nieobsługiwany Storage.Type 'Tape'", output);

        (_, output) = await RunAsync($$"""{ "Port": {{TestTools.FreePort()}}, "Storage": { "Type": "File", "Path": "disk.img", "LogicalSize": 1048576 } }""");
        Assert.Contains("Backend plikowy", output);
        // The file backend creates disk.img in the working directory at the full 1 MiB logical
        // size.
        Assert.Equal(1048576, new FileInfo(Path.Combine(_root, "disk.img")).Length);

        (_, output) = await RunAsync($$"""
            { "Port": {{TestTools.FreePort()}},
              "Storage": { "Type": "Chunk", "LogicalSize": 1048576, "ChunkSize": 65536, "ChunkStore": { "Type": "Local", "Path": "chunks" } } }
            """);
        Assert.Contains("Backend chunkowy: chunk=65536 B", output);
        // Opening the chunk backend writes manifest.json into the chunks folder.
        Assert.True(System.IO.File.Exists(Path.Combine(_root, "chunks", "manifest.json")));
    }

    /// <summary>Runs the program until it listens (then stops it) or exits; returns its exit code and output.</summary>
    private async Task<(int ExitCode, string Output)> RunAsync(string config)
    {
        var configPath = Path.Combine(_root, "config.json");
        await System.IO.File.WriteAllTextAsync(configPath, config);
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = _root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BelviFen.Target.dll"));
        start.ArgumentList.Add(configPath);
        using var process = Process.Start(start)!;
        // Closing standard input at once gives the program end of input if it ever reads from it.
        process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Standard error is read alongside the line-by-line output, so a full error pipe cannot
        // stall the program.
        var error = process.StandardError.ReadToEndAsync(timeout.Token);
        var output = new StringBuilder();
        while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
        {
            output.AppendLine(line);
            // Killing the process on the listening line closes its output, so the loop ends at end
            // of stream.
            if (line.Contains("nasłuchuje", StringComparison.Ordinal)) process.Kill();
        }

        // One 30-second token bounds the reads and the wait, so a program that neither listens nor
        // exits fails the test.
        await process.WaitForExitAsync(timeout.Token);
        // Error text is appended after the output, so the callers' Contains checks search both.
        return (process.ExitCode, output + await error);
    }
}

/*
 * Starts the SecureSync.Checks program as a child process and checks its exit code and JSON
 * output: a full run, a dictionary-only run, runs with good and bad user CSVs, and a fixture host
 * that a paired SyncClient queries.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SecureSync.Core;
using Xunit;

namespace SecureSync.Tests;

public class ChecksProgramTests
{
    // A program built beside the tests: the project references copy it here.
    internal static ProcessStartInfo Program(string assembly, string arguments) =>
        new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(AppContext.BaseDirectory, assembly) + " " + arguments)
        { RedirectStandardOutput = true, RedirectStandardError = true };

    private static Process Start(string arguments, string? csv = null)
    {
        var info = Program("SecureSync.Checks.dll", arguments);
        // Removed first so a value inherited from the test runner cannot reach runs that pass no
        // CSV.
        info.Environment.Remove("SECURESYNC_DICTIONARY_CSV_VALIDATION");
        if (csv is not null) info.Environment["SECURESYNC_DICTIONARY_CSV_VALIDATION"] = csv;
        return Process.Start(info)!;
    }

    private static async Task<(int Code, string Output)> Run(string arguments, string? csv = null)
    {
        using var process = Start(arguments, csv);
        // Both pipes are drained at once so a full stderr buffer cannot stall the child; stderr is
        // discarded.
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        // WaitAsync throws a TimeoutException after three minutes instead of hanging the test.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(3));
        return (process.ExitCode, await output);
    }

    [Fact]
    public async Task FullRunPassesEveryCheckIncludingTheNetwork()
    {
        var (code, output) = await Run("");
        Assert.Equal(0, code);
        using var json = JsonDocument.Parse(output);
        Assert.Equal("passed", json.RootElement.GetProperty("Network").GetString());
    }

    [Fact]
    public async Task DictionaryOnlyRunPrintsItsChecks()
    {
        var (code, output) = await Run("--dictionary-only");
        Assert.Equal(0, code);
        using var json = JsonDocument.Parse(output);
        Assert.True(json.RootElement.GetProperty("Passed").GetInt32() > 0);
        // With no CSV variable set, the run reports that no user validation happened.
        Assert.False(json.RootElement.GetProperty("UserValidation").GetBoolean());
    }

    [Fact]
    public async Task UserCsvIsRoundTrippedAndAWrongHeaderFailsTheRun()
    {
        var good = Path.GetTempFileName();
        var bad = Path.GetTempFileName();
        // The last row has an empty replacement, which the run accepts.
        File.WriteAllText(good, "置換前,置換後\nClaudecode,Claude Code\n削る語,");
        // The English header alone makes the run exit with 1.
        File.WriteAllText(bad, "before,after\nClaudecode,Claude Code");
        var (code, output) = await Run("--dictionary-only", good);
        Assert.Equal(0, code);
        Assert.Contains("explicit user CSV round trip; contents not logged", output);
        Assert.Equal(1, (await Run("--dictionary-only", bad)).Code);
    }

    [Fact]
    public async Task FixtureHostServesItsSyntheticItemsToAPairedClient()
    {
        var directory = Path.Combine(Path.GetTempPath(), "securesync-fixture-" + Guid.NewGuid());
        using var process = Start("--fixture-host " + directory);
        try
        {
            _ = process.StandardError.ReadToEndAsync();
            string? line;
            // Lines are read until the ready line. A null means output ended first, which fails
            // the NotNull check.
            do line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromMinutes(2));
            while (line is not null && !line.StartsWith("Fixture TLS 1.3 host ready"));
            Assert.NotNull(line);
            // The host writes its pairing ticket into the given directory.
            var ticket = Wire.Decode<PairingTicket>(File.ReadAllBytes(Path.Combine(directory, "fixture.sspair")));
            var response = await new SyncClient(ticket).Request(new SyncRequest { Method = "summary" });
            Assert.Equal(2, response.Summary!.Items);
            Assert.Equal(1, response.Summary.Secrets);
        }
        finally { process.Kill(true); }
    }
}

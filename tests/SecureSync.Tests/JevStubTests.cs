/*
 * A class fixture starts JevStub once per test class on a free loopback port and sets
 * SECURESYNC_JEV_ENDPOINT for the whole process. The tests then send name and ranking questions
 * through JevJudgment.Evaluate and feed a name answer back into NameDictionary.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SecureSync.Core;
using Xunit;

namespace SecureSync.Tests;

/// <summary>Starts the Jev stand-in on a free loopback port and points JevJudgment.Evaluate at it.</summary>
public sealed class JevStubFixture : IDisposable
{
    private readonly Process process;

    public JevStubFixture()
    {
        // Port 0 makes the system choose a free port. The listener is stopped right away so the
        // stub can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        process = Process.Start(ChecksProgramTests.Program("JevStub.dll", url))!;
        // The stub prints one line once it is listening; no line within a minute aborts the
        // fixture.
        if (process.StandardOutput.ReadLineAsync().Wait(TimeSpan.FromMinutes(1)) is false) throw new TimeoutException("Jev stand-in did not start");
        Environment.SetEnvironmentVariable("SECURESYNC_JEV_ENDPOINT", url);
    }

    public void Dispose() => process.Kill(true);
}

public class JevStubTests : IClassFixture<JevStubFixture>
{
    [Fact]
    public async Task NameJudgmentTeachesTheAliasOfTheMatchingCandidate()
    {
        var names = new NameDictionary();
        names.Confirm("github", "GitHub Copilot", [], true);
        names.Confirm("claude", "Claude Code", ["クロードコード"], true);
        // Three sources meet AllowJev's minimum of three observations.
        foreach (var source in new[] { "one", "two", "three" }) names.Observe(["Claudecode"], source);
        var observed = names.Entries.Single(e => !e.Confirmed);
        observed.PublicTerm = true;
        var candidates = names.Entries.Where(e => e.Confirmed).ToArray();

        var result = await JevJudgment.Evaluate(JevJudgment.Name(observed.Canonical, candidates, true), "test-key");

        var answer = result.Answers["name"];
        // The choice key's first character is dropped and the rest is parsed as an index into
        // candidates, in the order they were passed to Name.
        var target = candidates[int.Parse(answer.Choice![1..])];
        Assert.Equal("claude", target.Id);
        // The runner-up as Workspace.RunAutomatic takes it.
        var runnerUp = answer.Probabilities.Where(p => p.Key != answer.Choice).Select(p => p.Value).DefaultIfEmpty(1).Max();
        Assert.True(names.LearnJev(observed.Id, target.Id, answer.Probabilities[answer.Choice!], runnerUp, result.Model));
        // The learned alias now converts in the preview.
        Assert.Equal("Claude Code の設定", names.Preview("Claudecode の設定").Converted);
    }

    [Fact]
    public async Task RankingScoresAnExcerptHoldingTheQueryAboveOneThatDoesNot()
    {
        var result = await JevJudgment.Evaluate(JevJudgment.Ranking("sync conflict", ["How a sync conflict is kept as a copy", "Weather for tomorrow"], true), "test-key");
        Assert.True(result.Answers["r0"].Score > result.Answers["r1"].Score);
    }
}

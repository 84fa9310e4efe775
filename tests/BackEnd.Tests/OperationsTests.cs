/*
 * Checks the bot's staff operations end to end through the Harness: rebuilding the leaderboard,
 * reading and rewriting old-layout player folders, sending the log, shutting down, starting the
 * updater, and refusing and logging members who lack permission.
 */
using Xunit;
using static BackEnd.Tests.Harness;

namespace BackEnd.Tests;

public class OperationsTests
{
    [Fact]
    public void UpdateReplacesTheLeaderboardWithOneCardPerRank()
    {
        using var h = new Harness(Staff);
        // Bob's record is for month "2020-1", so his 40 month points show as 0 on the card; the
        // others are in the current month.
        h.Record(Alice, 30, 15, lastDate: "2026-1-2");
        h.Record(Bob, 120, 40, "2020-1");
        h.Record(Owner, 35, 1);
        h.Record(Staff, 5);
        h.Record(Tester, 20);
        h.Record("200000000000000009", 40);
        // Two runs: the first deletes the leaderboard's existing message on its own, the second
        // bulk-deletes the 3 cards the first run posted. Cards come by rank from highest, members
        // by total: Bob 120 in Amethyst, Owner 35 and Alice 30 in Amber, Tester 20 and Staff 5 in
        // Turkey.
        for (var run = 0; run < 2; run++)
        {
            h.Type(Staff, General, "!update");
            h.Expect(run == 0 ? "#leaderboard: deleted message" : "#leaderboard: deleted 3 messages at once");
            h.Expect("embed: Amethyst | 100-249 points");
            h.Expect("bob: Total Points: 120 / This month points: 0 / Last time points added: 2020-1-1");
            h.Expect("embed: Amber | 25-49 points");
            h.Expect("owner: Total Points: 35 / This month points: 1");
            h.Expect("alice: Total Points: 30 / This month points: 15 / Last time points added: 2026-1-2");
            h.Expect("embed: Turkey | 0-24 points");
            h.Expect("tester: Total Points: 20");
            h.Expect("staff: Total Points: 5");
        }
        h.Type(Staff, General, "!switch");
        h.Expect("#general: Switchru");
        Assert.Equal(2, h.StubLines.Count(l => l.Contains("embed: Amber")));
        // No total falls in Jade's range, so ranks with nobody in them get no card.
        Assert.DoesNotContain(h.StubLines, l => l.Contains("embed: Jade"));
        Assert.Empty(Directory.GetFiles(Path.Combine(h.Database, "Temp")));
    }

    [Fact]
    public void StatusReadsAndRewritesEachOldLayoutFolder()
    {
        using var h = new Harness();
        // Old layout: a folder per player holding TotalPoints.txt and a "<year>-<month>.txt" file;
        // Bob's total cannot be read as a number.
        foreach (var (id, total) in new[] { (Alice, "12"), (Bob, "twelve") })
        {
            Directory.CreateDirectory(Path.Combine(h.Players, id));
            File.WriteAllText(Path.Combine(h.Players, id, "TotalPoints.txt"), total);
            File.WriteAllText(Path.Combine(h.Players, id, Month + ".txt"), "3");
        }
        h.Type(Tester, General, "!status");
        // Nine replies: Alice's mention plus 4 lines, Bob's mention plus 3, since his failed read
        // gives no "Write total points" line; Substring(10) drops "#general: ".
        var replies = Enumerable.Range(0, 9).Select(_ => h.Expect("#general: ").Substring(10)).ToList();
        Assert.Equal(new[] { "Get total points - Works :o:", "Write total points - Works :o:", "Get month points - Works :o:", "Write month points - Works :o:" },
            replies.Skip(replies.IndexOf($"<@{Alice}>") + 1).Take(4));
        Assert.Equal(new[] { "Get total points - Error :x:", "Get month points - Works :o:", "Write month points - Works :o:" },
            replies.Skip(replies.IndexOf($"<@{Bob}>") + 1).Take(3));
        Assert.Equal("12", File.ReadAllText(Path.Combine(h.Players, Alice, "TotalPoints.txt")));
    }

    [Fact]
    public void LogSendsACopyOfTheLogAndKeepsNone()
    {
        using var h = new Harness(Staff);
        // A SendingLog.txt left from before is replaced: the uploaded file holds the bot's log, as
        // its "Gateway     Ready" line shows, and none is left afterwards.
        File.WriteAllText(Path.Combine(h.Database, "SendingLog.txt"), "left by a failed upload");
        h.Type(Staff, General, "!Log");
        h.Expect("DM staff: Log " + Today);
        h.Expect("file SendingLog.txt:");
        h.Expect("Gateway     Ready");
        h.Type(Staff, General, "!switch");
        h.Expect("#general: Switchru");
        Assert.False(File.Exists(Path.Combine(h.Database, "SendingLog.txt")));
    }

    [Fact]
    public void OffRepliesAndEndsTheProgram()
    {
        using var h = new Harness(Staff);
        h.Type(Staff, General, "!off");
        h.Expect("#general: Turning off");
        // The bot must exit with code 0 within 30 seconds.
        Assert.True(h.BotProcess.WaitForExit(30000));
        Assert.Equal(0, h.BotProcess.ExitCode);
    }

    [Fact]
    public void UpdaterRepliesAndStartsUpdaterSh()
    {
        using var h = new Harness(Staff);
        h.Type(Staff, General, "!Updater");
        h.Expect("#general: Updating");
        h.ExpectBot("Updater.sh started");
    }

    [Fact]
    public void OperationsRefuseAndLogAMemberWithoutPermission()
    {
        using var h = new Harness(Staff);
        // The log names each command as "Log", "Off", "Updater" whatever case was typed, and the
        // refused !off leaves the bot running.
        foreach (var command in new[] { "Log", "off", "Updater" })
        {
            h.Type(Alice, General, "!" + command);
            h.Expect($"#general: <@{Alice}> doesn't have permission to use this command");
        }
        foreach (var command in new[] { "Log", "Off", "Updater" })
            Assert.Contains($"alice tried to use command - {command}\n", h.Log);
        Assert.False(h.BotProcess.HasExited);
    }
}

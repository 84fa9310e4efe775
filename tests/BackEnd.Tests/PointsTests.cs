/*
 * Checks the bot's point commands end to end through the Harness, reading the player records it
 * writes to Players as JSON: creating, adding, reducing, removing, the rank-message switches,
 * granting permission, the bulk !test change and an id that is allowed without being in
 * Permissions.
 */
using System.Text.Json.Nodes;
using Xunit;
using static BackEnd.Tests.Harness;

namespace BackEnd.Tests;

public class PointsTests
{
    [Fact]
    public void NewWritesAZeroedRecordOnce()
    {
        using var h = new Harness(Staff);
        // A new record starts at 0 total and 0 month points, dated today and in this month; a
        // second !new leaves it alone and says it exists.
        h.Type(Staff, General, $"!new <@{Alice}>");
        h.Expect($"#general: Player <@{Alice}> created");
        var record = h.Read(Alice);
        Assert.Equal(("0", "0", Today, Month), (record["TotalPoints"].ToString(), record["MonthPoints"].ToString(), record["LastDate"].ToString(), record["CurrentMonth"].ToString()));
        h.Type(Staff, General, $"!new <@{Alice}>");
        h.Expect($"#general: Player <@{Alice}> already exists");
    }

    [Fact]
    public void AddCountsPointsRanksUpAndStartsANewMonth()
    {
        using var h = new Harness(Staff);
        h.Record(Alice, 20, 5);
        h.Record(Bob, 3, 40, "2020-1");
        // Alice goes 20 → 30 total and 5 → 15 month points; 30 crosses Amber's 25, so she gets a
        // DM, and Jade starts at 50, so 20 more are needed.
        h.Type(Staff, General, $"!Add <@{Alice}> 10");
        h.Expect("DM alice: ");
        h.Expect("embed: Congratulations you reached Amber rank! | Now you have: 30 points / You need 20 points to reach Jade rank");
        h.Expect($"#general: 10 points added to <@{Alice}>");
        var alice = h.Read(Alice);
        Assert.Equal(("30", "15", Today), (alice["TotalPoints"].ToString(), alice["MonthPoints"].ToString(), alice["LastDate"].ToString()));

        // Bob's record is for month "2020-1", so his month points restart: 40 becomes 2,
        // CurrentMonth becomes this month, and his total goes 3 → 5, still Turkey, so he gets no
        // DM.
        h.Type(Staff, General, $"!Add <@{Bob}> 2");
        h.Expect($"#general: 2 points added to <@{Bob}>");
        var bob = h.Read(Bob);
        Assert.Equal(("5", "2", Today, Month), (bob["TotalPoints"].ToString(), bob["MonthPoints"].ToString(), bob["LastDate"].ToString(), bob["CurrentMonth"].ToString()));
        Assert.DoesNotContain(h.StubLines, l => l.StartsWith("DM bob"));

        // Tester has no record, so the bot replies "Error".
        h.Type(Staff, General, $"!Add <@{Tester}> 5");
        h.Expect("#general: Error");
    }

    [Fact]
    public void ReduceLowersTheTotalAndRanksDown()
    {
        using var h = new Harness(Staff);
        h.Record(Alice, 30, 30);
        // 30 − 10 = 20 falls below Amber's 25, so Alice is told she dropped to Turkey; the second
        // reduction of 30 from 20 still gets the reply, and the total it leaves is not checked.
        h.Type(Staff, General, $"!reduce <@{Alice}> 10");
        h.Expect("DM alice: ");
        h.Expect("embed: You lost Amber rank / now you have Turkey rank | You lost 10 points / Now you have: 20 points");
        h.Expect("#general: alice lost 10 points");
        Assert.Equal("20", h.Read(Alice)["TotalPoints"].ToString());
        h.Type(Staff, General, $"!reduce <@{Alice}> 30");
        h.Expect("#general: alice lost 30 points");
    }

    [Fact]
    public void RemoveDeletesByIdAndByMention()
    {
        using var h = new Harness(Staff);
        h.Record(Alice, 1);
        h.Record(Bob, 1);
        // The target may be a bare id or a "<@!id>" mention; both records end up removed.
        h.Type(Staff, General, $"!remove {Alice}");
        h.Expect($"#general: <@{Alice}> deleted");
        h.Type(Staff, General, $"!remove <@!{Bob}>");
        h.Expect($"#general: <@{Bob}> deleted");
        Assert.Empty(Directory.GetFiles(h.Players));
    }

    [Fact]
    public void SwitchesShowAndSilenceRankMessages()
    {
        using var h = new Harness(Staff);
        h.Record(Alice, 20);
        h.Type(Staff, General, "!switch");
        h.Expect("#general: Switchru = True / Switchrd = True");
        h.Type(Staff, General, "!switch ru false");
        h.Expect("#general: RankUp = False");
        h.Type(Staff, General, "!switch rd false");
        h.Expect("#general: RankDown = False");
        h.Type(Staff, General, "!switch");
        h.Expect("#general: Switchru = False / Switchrd = False");
        // With both switches off, 20 + 10 = 30 would rank Alice up and 30 − 10 = 20 rank her down,
        // yet no DM is sent.
        h.Type(Staff, General, $"!Add <@{Alice}> 10");
        h.Expect($"#general: 10 points added to <@{Alice}>");
        h.Type(Staff, General, $"!reduce <@{Alice}> 10");
        h.Expect("#general: alice lost 10 points");
        Assert.DoesNotContain(h.StubLines, l => l.StartsWith("DM alice"));
    }

    [Fact]
    public void PaddGrantsAStaffCommandThatWasRefused()
    {
        using var h = new Harness(Staff);
        // Harness(Staff) gives Alice no permission until !padd adds her.
        h.Type(Alice, General, "!switch");
        h.Expect($"#general: <@{Alice}> doesn't have permission to use this command");
        h.Type(Staff, General, $"!padd <@{Alice}>");
        h.Expect($"#general: <@{Alice}> got permission");
        h.Type(Alice, General, "!switch");
        h.Expect("#general: Switchru = True / Switchrd = True");
    }

    [Fact]
    public void TestAddsTwentyFiveToEveryPlayerDataEntry()
    {
        using var h = new Harness(Staff);
        var data = Path.Combine(h.Players, "PlayerData.json");
        // PlayerData.json keys entries by id; !test adds 25 to each total, so 1 → 26 and 30 → 55,
        // and !switch's reply shows it is done.
        File.WriteAllText(data, $"{{\"{Alice}\": {{\"UserId\": \"{Alice}\", \"TotalPoints\": 1}}, \"{Bob}\": {{\"UserId\": \"{Bob}\", \"TotalPoints\": 30}}}}");
        h.Type(Staff, General, "!test");
        h.Type(Staff, General, "!switch");
        h.Expect("#general: Switchru = True");
        var entries = JsonNode.Parse(File.ReadAllText(data));
        Assert.Equal(("26", "55"), (entries[Alice]["TotalPoints"].ToString(), entries[Bob]["TotalPoints"].ToString()));
    }

    [Fact]
    public void FixedIdGetsNoRefusalAfterItsWork()
    {
        // No ids are given permission, yet Owner's !new and !switch both run and no refusal is
        // printed.
        using var h = new Harness();
        h.Type(Owner, General, $"!new <@{Alice}>");
        h.Expect($"#general: Player <@{Alice}> created");
        h.Type(Owner, General, "!switch");
        h.Expect("#general: Switchru = True");
        Assert.DoesNotContain(h.StubLines, l => l.Contains("doesn't have permission"));
    }
}

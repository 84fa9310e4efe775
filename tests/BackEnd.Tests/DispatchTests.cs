using Xunit;
using static BackEnd.Tests.Harness;

namespace BackEnd.Tests;

public class DispatchTests
{
    [Fact]
    public void StartIdentifiesAndLogsTheClient()
    {
        using var h = new Harness();
        Assert.Contains("Gateway     Ready", h.Log);
    }

    [Fact]
    public void DmIsLoggedAndGetsAReaction()
    {
        using var h = new Harness();
        h.Type(Alice, "dm", "hello there");
        h.Expect("DM alice: reaction 🤔");
        h.Type(Alice, "dm", "what the FUCK");
        h.Expect("DM alice: reaction 👿");
        Assert.Contains("alice It says: hello there", h.Log);
    }

    [Fact]
    public void MentionRunsACommandAndAnUnknownOneIsLogged()
    {
        // A mention of the bot followed by a command name runs that command, as the reply to
        // "switch" shows; "!nothing" matches no command, so the bot prints and logs "Unknown
        // command.".
        using var h = new Harness(Staff);
        h.Type(Staff, General, $"<@{Bot}> switch");
        h.Expect("#general: Switchru = True / Switchrd = True");
        h.Type(Staff, General, "!nothing");
        h.ExpectBot("Unknown command.");
        Assert.Contains("Unknown command.", h.Log);
    }
}

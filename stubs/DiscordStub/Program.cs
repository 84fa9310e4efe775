// Stand-in for Discord's servers, for running the bot here: the gateway and the REST calls that the
// bot makes, acting on the guild in world.json. Each line on standard input,
// "<author id> <channel id or dm> <text>", reaches the bot as that member's message; standard output
// gets a line for each thing the bot does.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

// Guild data from world.json stays in memory for the whole run: the REST handlers and the console
// loop share the per-channel message lists under a lock on messages, and each open gateway session
// receives every typed line as MESSAGE_CREATE.
var world = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json")));
var guild = world["guild"];
string guildId = (string)guild["id"], botId = (string)world["bot"]["id"];
var members = guild["members"].AsArray().ToDictionary(m => (string)m["id"]);
var channelNames = new Dictionary<string, string>();
var messages = new Dictionary<string, List<JsonObject>>(); // per channel, oldest first
var dms = new Dictionary<string, string>(); // member id -> DM channel id
foreach (var c in guild["channels"].AsArray())
{
    channelNames[(string)c["id"]] = "#" + c["name"];
    messages[(string)c["id"]] = new List<JsonObject>();
}
var sessions = new List<Session>();
long counter = 0;

string NewId(int daysAgo = 0) => ((ulong)(DateTimeOffset.UtcNow.AddDays(-daysAgo).ToUnixTimeMilliseconds() - 1420070400000) << 22 | (ulong)(Interlocked.Increment(ref counter) & 0x3FFFFF)).ToString();
JsonObject User(JsonNode m) => new() { ["id"] = (string)m["id"], ["username"] = (string)m["username"], ["bot"] = (string)m["id"] == botId };
JsonObject Member(JsonNode m) => new() { ["user"] = User(m), ["roles"] = m["roles"]?.DeepClone() ?? new JsonArray() };
JsonArray Array(IEnumerable<JsonNode> items) => new(items.ToArray());
IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");
IResult Missing(string what, int code) => Results.Json(new { message = "Unknown " + what, code }, statusCode: 404);
string Flat(string text) => text?.Replace("\n", " / ");

string DmChannel(string memberId)
{
    lock (messages)
    {
        if (!dms.TryGetValue(memberId, out var id))
        {
            dms[memberId] = id = NewId();
            channelNames[id] = "DM " + members[memberId]["username"];
            messages[id] = new List<JsonObject>();
        }
        return id;
    }
}

JsonObject Post(string channelId, JsonNode author, string content, JsonNode embeds, int daysAgo = 0)
{
    // "mentions" and "attachments" are always empty here, even when the text mentions someone or a
    // file is uploaded, unlike Discord, which fills them in.
    var message = new JsonObject
    {
        ["id"] = NewId(daysAgo), ["channel_id"] = channelId, ["author"] = User(author), ["content"] = content ?? "",
        ["timestamp"] = DateTimeOffset.UtcNow.AddDays(-daysAgo).ToString("o"), ["embeds"] = embeds?.DeepClone() ?? new JsonArray(),
        ["attachments"] = new JsonArray(), ["mentions"] = new JsonArray(), ["type"] = 0,
    };
    lock (messages) messages[channelId].Add(message);
    return message;
}

JsonArray Members(Session s) =>
    Array(members.Values.Where(m => (s.Intents & 2) != 0 || (string)m["id"] == botId).Select(Member));

// Every role is reported with permissions "0", unlike Discord, which sends each role's real
// permission bits.
JsonObject GuildCreate(Session s) => new()
{
    ["id"] = guildId, ["name"] = (string)guild["name"], ["unavailable"] = false, ["member_count"] = members.Count,
    ["roles"] = Array(guild["roles"].AsArray().Select(r => new JsonObject { ["id"] = (string)r["id"], ["name"] = (string)r["name"], ["permissions"] = "0" })),
    ["channels"] = Array(guild["channels"].AsArray().Select(c => new JsonObject { ["id"] = (string)c["id"], ["type"] = 0, ["name"] = (string)c["name"] })),
    ["members"] = Members(s), ["threads"] = new JsonArray(), ["presences"] = new JsonArray(),
    ["voice_states"] = new JsonArray(), ["guild_scheduled_events"] = new JsonArray(),
};

members[botId] = world["bot"].DeepClone();
// A channel's "oldMessages" are the bot's, posted 30 days ago.
foreach (var c in guild["channels"].AsArray())
    foreach (var text in c["oldMessages"]?.AsArray() ?? new JsonArray()) Post((string)c["id"], members[botId], (string)text, null, 30);
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

app.Map("/gateway", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    var s = new Session { Socket = await context.WebSockets.AcceptWebSocketAsync() };
    await s.Send(new JsonObject { ["op"] = 10, ["d"] = new JsonObject { ["heartbeat_interval"] = 41250 } });
    lock (sessions) sessions.Add(s);
    var buffer = new byte[1 << 16];
    var frame = new MemoryStream();
    try
    {
        while (s.Socket.State == WebSocketState.Open)
        {
            var part = await s.Socket.ReceiveAsync(buffer, default);
            if (part.MessageType == WebSocketMessageType.Close) break;
            frame.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            var payload = JsonNode.Parse(Encoding.UTF8.GetString(frame.ToArray()));
            frame.SetLength(0);
            switch ((int)payload["op"])
            {
                case 1:
                    await s.Send(new JsonObject { ["op"] = 11 });
                    break;
                case 2:
                    s.Intents = (long)payload["d"]["intents"];
                    Console.WriteLine($"bot identified (intents {s.Intents})");
                    await s.Dispatch("READY", new JsonObject
                    {
                        ["v"] = 10, ["user"] = User(members[botId]), ["session_id"] = Guid.NewGuid().ToString("N"),
                        ["guilds"] = new JsonArray(new JsonObject { ["id"] = guildId, ["unavailable"] = true }),
                        ["private_channels"] = new JsonArray(),
                    });
                    await s.Dispatch("GUILD_CREATE", GuildCreate(s));
                    break;
                // A Resume (op 6) always gets Invalid Session (op 9, not resumable), so this stub
                // never resumes a session as Discord can.
                case 6:
                    await s.Send(new JsonObject { ["op"] = 9, ["d"] = false });
                    break;
                case 8:
                    // All members come back in one chunk and the request's query, limit and
                    // user_ids are ignored, unlike Discord, which filters by them.
                    await s.Dispatch("GUILD_MEMBERS_CHUNK", new JsonObject { ["guild_id"] = guildId, ["members"] = Members(s) });
                    break;
            }
        }
    }
    catch (WebSocketException) { }
    lock (sessions) sessions.Remove(s);
});

var api = app.MapGroup("/api/v10");
api.MapGet("/gateway/bot", (HttpRequest request) => Json(new JsonObject { ["url"] = $"ws://{request.Host}/gateway", ["shards"] = 1 }));

api.MapPost("/channels/{channelId}/messages", async (string channelId, HttpRequest request) =>
{
    if (!channelNames.ContainsKey(channelId)) return Missing("Channel", 10003);
    JsonNode body;
    string file = null, fileText = null;
    if (request.HasFormContentType)
    {
        var form = await request.ReadFormAsync();
        body = JsonNode.Parse((string)form["payload_json"]);
        file = form.Files[0].FileName;
        fileText = await new StreamReader(form.Files[0].OpenReadStream()).ReadToEndAsync();
    }
    else body = await JsonNode.ParseAsync(request.Body);
    var message = Post(channelId, members[botId], (string)body["content"], body["embeds"]);
    var output = new StringBuilder($"{channelNames[channelId]}: {Flat((string)message["content"])}");
    foreach (var embed in message["embeds"].AsArray())
    {
        output.Append($"\n  embed: {Flat((string)embed["title"])} | {Flat((string)embed["description"])}");
        foreach (var field in embed["fields"]?.AsArray() ?? new JsonArray())
            output.Append($"\n    {Flat((string)field["name"])}: {Flat((string)field["value"])}");
    }
    if (file != null)
        output.Append($"\n  file {file}:\n    " + fileText.TrimEnd().Replace("\n", "\n    "));
    Console.WriteLine(output);
    return Json(message);
});

api.MapPost("/users/@me/channels", async (HttpRequest request) =>
{
    var memberId = (string)(await JsonNode.ParseAsync(request.Body))["recipient_id"];
    if (!members.ContainsKey(memberId)) return Missing("User", 10013);
    return Json(new JsonObject { ["id"] = DmChannel(memberId), ["type"] = 1, ["recipients"] = new JsonArray(User(members[memberId])) });
});

api.MapPut("/channels/{channelId}/messages/{messageId}/reactions/{emoji}/@me", (string channelId, string messageId, string emoji) =>
{
    lock (messages)
        if (!messages.TryGetValue(channelId, out var list) || !list.Any(m => (string)m["id"] == messageId)) return Missing("Message", 10008);
    Console.WriteLine($"{channelNames[channelId]}: reaction {Uri.UnescapeDataString(emoji)} on message {messageId}");
    return Results.NoContent();
});

// Only limit is read here; Discord's before, after and around are ignored.
api.MapGet("/channels/{channelId}/messages", (string channelId, int? limit) =>
{
    lock (messages)
    {
        if (!messages.TryGetValue(channelId, out var list)) return Missing("Channel", 10003);
        return Json(Array(list.AsEnumerable().Reverse().Take(limit ?? 50)));
    }
});

int Delete(string channelId, IEnumerable<string> ids)
{
    lock (messages)
        return messages.TryGetValue(channelId, out var list) ? list.RemoveAll(m => ids.Contains((string)m["id"])) : 0;
}

api.MapDelete("/channels/{channelId}/messages/{messageId}", (string channelId, string messageId) =>
{
    if (Delete(channelId, new[] { messageId }) == 0) return Missing("Message", 10008);
    Console.WriteLine($"{channelNames[channelId]}: deleted message {messageId}");
    return Results.NoContent();
});

// Any number of messages of any age are removed, unlike Discord, which refuses bulk deletion of
// messages older than two weeks and lists of fewer than 2 or more than 100.
api.MapPost("/channels/{channelId}/messages/bulk-delete", async (string channelId, HttpRequest request) =>
{
    var ids = (await JsonNode.ParseAsync(request.Body))["messages"].AsArray().Select(id => (string)id).ToList();
    Console.WriteLine($"{channelNames[channelId]}: deleted {Delete(channelId, ids)} messages at once");
    return Results.NoContent();
});

_ = Task.Run(async () =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var parts = line.Split(' ', 3);
        if (parts.Length < 3 || !members.TryGetValue(parts[0], out var author) || !(parts[1] == "dm" || channelNames.ContainsKey(parts[1])))
        {
            Console.WriteLine("type: <author id> <channel id or dm> <text>");
            continue;
        }
        bool dm = parts[1] == "dm";
        var message = Post(dm ? DmChannel(parts[0]) : parts[1], author, parts[2], null);
        bool mentionsBot = parts[2].Contains($"<@{botId}>") || parts[2].Contains($"<@!{botId}>");
        Session[] open;
        lock (sessions) open = sessions.ToArray();
        foreach (var s in open)
        {
            var d = (JsonObject)message.DeepClone();
            if (!dm)
            {
                d["guild_id"] = guildId;
                d["member"] = new JsonObject { ["roles"] = author["roles"]?.DeepClone() ?? new JsonArray() };
                if ((s.Intents & 1 << 15) == 0 && !mentionsBot) d["content"] = "";
            }
            await s.Dispatch("MESSAGE_CREATE", d);
        }
    }
});

app.Run();

class Session
{
    public WebSocket Socket;
    public long Intents;
    int sequence;
    readonly SemaphoreSlim gate = new(1, 1);

    public Task Dispatch(string name, JsonNode data) => Send(new JsonObject { ["op"] = 0, ["t"] = name, ["d"] = data });

    public async Task Send(JsonObject payload)
    {
        await gate.WaitAsync();
        try
        {
            if ((int)payload["op"] == 0) payload["s"] = ++sequence;
            await Socket.SendAsync(Encoding.UTF8.GetBytes(payload.ToJsonString()), WebSocketMessageType.Text, true, default);
        }
        finally { gate.Release(); }
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace BackEnd.Tests;

/// <summary>
/// Starts the stand-in for Discord and the bot against it, both as processes, the bot from a fresh
/// copy of its build output; types lines into the stand-in and waits for what they print.
/// </summary>
public sealed class Harness : IDisposable
{
    public const string Bot = "200000000000000000", Staff = "200000000000000001", Tester = "200000000000000002",
        Alice = "200000000000000003", Bob = "200000000000000004", Owner = "183654952567177217",
        General = "300000000000000001";

    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));

    /// <summary>
    /// The bot is started with this folder as its working directory, and the harness prepares
    /// Database inside it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("backend-").FullName;
    public string Database => Path.Combine(Dir, "Database");
    public string Players => Path.Combine(Database, "Players");
    public readonly Process BotProcess;
    readonly Process stub;
    readonly Output stubOutput = new(), botOutput = new();

    public Harness(params string[] permissions)
    {
        var build = Path.Combine(Root, "src/bin", Configuration, "net10.0");
        // The whole build output is copied with its relative paths kept; the folder is new, so
        // File.Copy never meets an existing file.
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Dir, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // A Database folder that came with the build output could bring records along, so both
        // folders are emptied (top-level files only) and any Log.txt is dropped.
        foreach (var folder in new[] { "Players", "Temp" })
        {
            Directory.CreateDirectory(Path.Combine(Database, folder));
            foreach (var file in Directory.GetFiles(Path.Combine(Database, folder))) File.Delete(file);
        }
        File.Delete(Path.Combine(Database, "Log.txt"));
        File.WriteAllText(Path.Combine(Database, "Settings.json"),
            "{\"Permissions\": [" + string.Join(", ", permissions.Select(p => "\"" + p + "\"")) + "], \"SwitchRU\": true, \"SwitchRD\": true}");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        stub = Start(Path.Combine(Root, "stubs/DiscordStub/bin", Configuration, "net10.0/DiscordStub.dll"), $"--urls http://127.0.0.1:{port}", stubOutput);
        for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); break; }
            catch (SocketException) when (DateTime.Now < until) { }
        }
        BotProcess = Start(Path.Combine(Dir, "BackEnd.dll"), "", botOutput, $"http://127.0.0.1:{port}/api/v10/");
        Expect("bot identified");
        ExpectBot("Ready");
    }

    Process Start(string dll, string arguments, Output output, string api = null)
    {
        // Standard output and error both feed the same Output; the null Data that marks the end of
        // a stream is dropped in Output.Add.
        var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(dll),
        };
        if (api != null) info.Environment["DISCORD_API"] = api;
        var process = Process.Start(info);
        process.OutputDataReceived += (_, e) => output.Add(e.Data);
        process.ErrorDataReceived += (_, e) => output.Add(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Types one line into the stand-in's console: that member's message in that channel ("dm" for a DM).</summary>
    public void Type(string author, string channel, string text) => stub.StandardInput.WriteLine($"{author} {channel} {text}");

    /// <summary>Waits for the stand-in's next line, after the last one expected, that holds the text.</summary>
    public string Expect(string text) => stubOutput.Expect(text);

    /// <summary>
    /// Same as Expect, but over the bot's own output, with its own cursor.
    /// </summary>
    public string ExpectBot(string text) => botOutput.Expect(text);

    /// <summary>Every line that the stand-in has printed so far.</summary>
    public string[] StubLines => stubOutput.Lines;

    /// <summary>
    /// Throws if the bot has not written Log.txt yet, since the constructor deletes it.
    /// </summary>
    public string Log => File.ReadAllText(Path.Combine(Database, "Log.txt"));

    /// <summary>Date stamps as the bot writes them: no zero padding.</summary>
    public static readonly string Month = $"{DateTime.Now.Year}-{DateTime.Now.Month}", Today = $"{Month}-{DateTime.Now.Day}";

    /// <summary>Writes a member's record as !new writes it.</summary>
    public void Record(string id, int total, int month = 0, string currentMonth = null, string lastDate = "2020-1-1") =>
        File.WriteAllText(Path.Combine(Players, id + ".json"),
            $"{{\"TotalPoints\": {total}, \"MonthPoints\": {month}, \"LastDate\": \"{lastDate}\", \"CurrentMonth\": \"{currentMonth ?? Month}\"}}");

    public JsonNode Read(string id) => JsonNode.Parse(File.ReadAllText(Path.Combine(Players, id + ".json")));

    public void Dispose()
    {
        // Both processes must be gone before Directory.Delete, because the bot runs from files
        // inside Dir.
        foreach (var process in new[] { BotProcess, stub })
        {
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
        }
        Directory.Delete(Dir, true);
    }

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "BackEnd.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>
    /// Collects a process's lines from its reader threads; all access goes through a lock on lines,
    /// and Add's PulseAll wakes a waiting Expect.
    /// </summary>
    sealed class Output
    {
        readonly List<string> lines = new();
        /// <summary>
        /// Index of the first line not yet matched, so each Expect skips lines that earlier calls
        /// already consumed.
        /// </summary>
        int next;

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public void Add(string line)
        {
            if (line == null) return;
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        public string Expect(string text)
        {
            lock (lines)
            {
                // Monitor.Wait releases the lock for up to 200 ms so Add can append, then every
                // line from next onward is scanned again; after 30 seconds the test fails and all
                // lines are listed.
                for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until; Monitor.Wait(lines, 200))
                    for (var i = next; i < lines.Count; i++)
                        if (lines[i].Contains(text))
                        {
                            next = i + 1;
                            return lines[i];
                        }
                Assert.Fail($"no line with \"{text}\" in:\n" + string.Join("\n", lines));
                return null;
            }
        }
    }
}

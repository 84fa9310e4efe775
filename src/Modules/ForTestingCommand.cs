/*
 * Provides a test command that adds 25 to TotalPoints for every entry in PlayerData.json in the
 * player directory, and holds an audio helper. The command needs the sender's ID in the settings
 * Permissions list. Unlike Add, there is no fixed-ID exception, and a denied sender gets no reply.
 * Each entry is printed, converted to UserData, changed and stored back under its UserId, and the
 * whole file is rewritten after each entry. CreateStream starts ffmpeg to decode a media file into
 * raw PCM on its standard output.
 */
using System;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using Discord.Audio;
using System.Diagnostics;
using Discord.WebSocket;
using Newtonsoft.Json;

namespace QuanoVik.Modules
{
	public class ForTestingCommand : ModuleBase<SocketCommandContext>
	{
		[Command("test")]
		public async Task TestingTask()
        {
            var senderuser = Context.User as SocketGuildUser;

            var jsonPath = VariableStorage.settings;
            bool hasPermission = false;

            using (StreamReader file = File.OpenText(jsonPath))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                JObject o2 = (JObject)JToken.ReadFrom(reader);

                JProperty permissions = new JProperty(o2.Property("Permissions"));
                if (permissions.Values().ToArray().Contains(senderuser.Id.ToString()))
                {
                    hasPermission = true;
                }
            }
            if (hasPermission == true)
            {
                JObject o1 = JObject.Parse(File.ReadAllText(VariableStorage.PlayerDirectory + "PlayerData.json"));
                
                // ToList takes a snapshot of the values, so replacing entries in o1 inside the
                // loop does not disturb the enumeration.
                foreach (var user in o1.Values().ToList())
                {
                    
                    Console.WriteLine(user);
                    
                    // UserData must have a UserId that matches each entry's key in
                    // PlayerData.json. Otherwise o1[key] adds a new key instead of replacing the
                    // entry.
                    var instance = user.ToObject<UserData>();
                    instance.TotalPoints = instance.TotalPoints + 25;
                    var newUserJson = Newtonsoft.Json.Linq.JObject.FromObject(instance);
                    var key = instance.UserId;
                    o1[key] = newUserJson;
                    string output = JsonConvert.SerializeObject(o1, Newtonsoft.Json.Formatting.Indented);
                    // The whole file is rewritten once per entry, so a failure partway through
                    // leaves the earlier entries already increased on disk.
                    File.WriteAllText(VariableStorage.PlayerDirectory + "PlayerData.json", output);
                }
            }
		}

		/// <summary>
		/// Maps a ulong ID to an audio client.
		/// </summary>
		private readonly ConcurrentDictionary<ulong, IAudioClient> ConnectedChannels = new ConcurrentDictionary<ulong, IAudioClient>();

		/// <summary>
		/// The arguments ask ffmpeg for no banner or log output, 2 channels, and signed 16-bit
		/// little-endian samples at 48000 Hz written to stdout. UseShellExecute must be false for
		/// RedirectStandardOutput to work, and the samples arrive on the returned Process's
		/// StandardOutput.
		/// </summary>
		private Process CreateStream(string path)
		{
			return Process.Start(new ProcessStartInfo
			{
				FileName = "ffmpeg.exe",
				Arguments = $@"-hide_banner -loglevel panic -i ""{path}"" -ac 2 -f s16le -ar 48000 pipe:1",
				UseShellExecute = false,
				RedirectStandardOutput = true
			});
		}
		/// <summary>
		/// Holds only UserId and TotalPoints. The test command converts entries to UserData, not to
		/// this class.
		/// </summary>
		public class User
		{
			public string UserId { get; set; }
			public int TotalPoints { get; set; }
		}
	}
}

/*
 * Handles the new command, which creates a starting record for a guild member. It uses the same
 * permission check as Add: the Permissions list in settings or a fixed ID. It then writes a JSON
 * file named by the member's ID in the player directory, with zero total and monthly points plus
 * the current LastDate and CurrentMonth from VariableStorage. An existing file is left untouched,
 * and the sender is told the player already exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Discord;
using Discord.Commands;
using Discord.Audio;
using Discord.WebSocket;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace QuanoVik.Modules
{
	public class CreateNewCommand : ModuleBase<SocketCommandContext>
	{
		[Command("new")]
		public async Task CreateNewTask(IGuildUser user)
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

            if ((hasPermission == true) || (senderuser.Id == 183654952567177217))
			{
                string userId = user.Id.ToString();
                string Path = VariableStorage.PlayerDirectory + userId + ".json";
                if (File.Exists(Path))
                {
                    await ReplyAsync("Player " + user.Mention + " already exists");
                }
                else
                {
                    // File.CreateText below also creates the file, so this step only opens and
                    // disposes an empty handle before the real write.
                    File.Create(Path).Dispose();

                    // Points start as numbers, the same form Add writes in the same-month case.
                    JObject createdPlayerJson = new JObject(
                        new JProperty("TotalPoints", 0),
                        new JProperty("MonthPoints", 0),
                        new JProperty("LastDate", VariableStorage.LastDate),
                        new JProperty("CurrentMonth", VariableStorage.fordate));
                    // CreateText truncates the file, so it holds only this object. Disposing the
                    // writer flushes the output before the reply.
                    using (StreamWriter file = File.CreateText(Path))
                    using (JsonTextWriter writer = new JsonTextWriter(file))
                    {
                        writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                        createdPlayerJson.WriteTo(writer);
                    }
                    await ReplyAsync("Player " + user.Mention + " created");
                }
            }
            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - New");
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
		}
	}
}

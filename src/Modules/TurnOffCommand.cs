/*
 * Handles the off command, which stops the whole process. Only callers listed in the Permissions
 * property of the settings file, or the hard-coded ID, can use it. A caller who fails the check is
 * logged to the console and to the log file, then told they lack permission.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Discord.Commands;
using Newtonsoft.Json.Linq;
using Discord.WebSocket;
using Discord;
using Newtonsoft.Json;

namespace QuanoVik.Modules
{
    public class TurnOffCommand : ModuleBase<SocketCommandContext>
    {
        [Command("off")]
        public async Task TurnOffTask()
        {
            SocketGuildUser user = Context.User as SocketGuildUser;
            var file = VariableStorage.settings;
            bool hasPermission = false;

            using (StreamReader r = File.OpenText(file))
            using (JsonTextReader reader = new JsonTextReader(r))
            {
                var Settings = (JObject)JToken.ReadFrom(reader);
                var DevsList = new JProperty(Settings.Property("Permissions"));

                if (DevsList.Values().ToArray().Contains(user.Id.ToString()))
                {
                    hasPermission = true;
                }
            }

            if (hasPermission || user.Id == 183654952567177217)
            {
                // The reply is awaited before exiting so the message goes out. Environment.Exit(0)
                // then ends the process with a success code, and no later code in the bot runs.
                await ReplyAsync("Turning off");
                Environment.Exit(0);
            }
            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - Off");
                // Appends one line per denied attempt, and creates the log file if it doesn't
                // exist yet.
                File.AppendAllText(VariableStorage.logLoc, Context.User.Username + " tried to use command - Off" + Environment.NewLine);
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
        }
    }
}

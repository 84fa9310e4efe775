/*
 * Handles the Updater command by starting whatever is at the configured updater location. It uses
 * the same permission check as the switch and off commands: the caller's ID must be listed under
 * Permissions in the settings file or equal the hard-coded ID. A denied attempt is logged to the
 * console and the log file, then answered with a refusal.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Discord.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Discord.WebSocket;
using System.Diagnostics;

namespace QuanoVik.Modules
{
    public class UpdateAppCommand : ModuleBase<SocketCommandContext>
    {
        [Command("Updater")]
        public async Task UpdaterTask()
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

            // The hard-coded ID passes even if the settings list is empty.
            if (hasPermission || user.Id == 183654952567177217)
            {
                await ReplyAsync("Updating");
                // The bot keeps running after this call. Nothing here waits for the launched
                // process or stops it.
                Process.Start(VariableStorage.updaterloc);

            }
            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - Updater");
                // Appends one line per denied attempt, and creates the log file if it is missing.
                File.AppendAllText(VariableStorage.logLoc, Context.User.Username + " tried to use command - Updater" + Environment.NewLine);
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
        }
    }
}

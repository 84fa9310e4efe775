/*
 * Handles the Log command. It first reads the Permissions list from the settings file. If the
 * caller's id is in that list, or matches one fixed id, the bot sends the caller a copy of the log
 * file by direct message. Otherwise it writes the attempt to the console, appends it to the log
 * itself and tells the caller they lack permission.
 */
using Discord.Commands;
using System;
using System.IO;
using System.Threading.Tasks;
using Discord.WebSocket;
using Newtonsoft.Json;
using System.Linq;
using Discord;
using Newtonsoft.Json.Linq;

namespace QuanoVik.Modules
{
    public class GetLogCommand : ModuleBase<SocketCommandContext>
    {
        [Command("Log")]
        public async Task GetLogTask()
        {
            var user2 = Context.User as SocketGuildUser;
            string jsonSettings = VariableStorage.settings;

            bool hasPermission = false;

            using (StreamReader file = File.OpenText(jsonSettings))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                JObject settingsJson = (JObject)JToken.ReadFrom(reader);
                // The caller's id, as a string, is matched against the values read from the
                // Permissions property of the parsed settings.
                JProperty permProp = new JProperty(settingsJson.Property("Permissions"));
                var SettPerm = permProp.Values();
                if (SettPerm.ToArray().Contains(user2.Id.ToString()))
                {
                    hasPermission = true;
                }
            }
            if (hasPermission || user2.Id == 183654952567177217)
            {
                var dmChannel = await Context.User.CreateDMChannelAsync();

                // The live log is copied first and the copy is sent, so later appends to the live
                // log do not touch the file being uploaded; a copy left behind by a failed upload
                // is overwritten.
                File.Copy(VariableStorage.logLoc, VariableStorage.loc + "/Database/SendingLog.txt", true);


                // The message text is the word Log followed by VariableStorage.LastDate. The copy
                // is deleted only after the upload has been awaited.
                await dmChannel.SendFileAsync(VariableStorage.loc + "/Database/SendingLog.txt", "Log " + VariableStorage.LastDate);

                File.Delete(VariableStorage.loc + "/Database/SendingLog.txt");

            }
            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - Log");

                // A refused attempt is recorded in the same log file that this command sends, so
                // later log requests include it.
                File.AppendAllText(VariableStorage.logLoc, Context.User.Username + " tried to use command - Log" + Environment.NewLine);

                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }

        }
    }
}

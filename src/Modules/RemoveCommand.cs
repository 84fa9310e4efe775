/*
 * Handles the remove command, which deletes a player's json file from PlayerDirectory. The caller
 * must pass the shared Permissions check or have one fixed id. The argument may be a raw id or a
 * mention. RemoveTask normalises it, and RemoveUser does the checking, the deletion and the reply.
 */
using Discord.Commands;
using System;
using System.IO;
using System.Threading.Tasks;
using Discord.WebSocket;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuanoVik.Modules
{
    public class RemoveCommand : ModuleBase<SocketCommandContext>
    {
        [Command("remove")]
        public async Task RemoveTask(string id)
        {
            var user2 = Context.User as SocketGuildUser;
            string jsonSettings = VariableStorage.settings;

            bool hasPermission = false;

            using (StreamReader file = File.OpenText(jsonSettings))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                JObject settingsJson = (JObject)JToken.ReadFrom(reader);
                JProperty permProp = new JProperty(settingsJson.Property("Permissions"));
                var SettPerm = permProp.Values();
                if (SettPerm.ToArray().Contains(user2.Id.ToString()))
                {
                    hasPermission = true;
                }
            }
            if (hasPermission || user2.Id == 183654952567177217)
            {
                // A mention such as "<@123>" or "<@!123>" is reduced to its digits by trimming those
                // characters from both ends.
                if (id.Contains('<'))
                {
                    string name = id.Trim(new Char[] { '<', '@', '!', '>' });
                    await RemoveUser(name);

                }
                else
                {
                    await RemoveUser(id);
                }
            }

            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - Remove");
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");

            }

          

        }




        private async Task RemoveUser(string id)
        {
            // An empty id, or one holding any character that Path.GetInvalidFileNameChars reports,
            // is ignored and gets no reply at all.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return;
            }

            // File.Delete does not throw when the file is absent, so an unknown id still gets the
            // deleted reply.
            File.Delete(VariableStorage.PlayerDirectory + id + ".json");

            // The reply rebuilds a mention from the bare id.
            string x = "<@" + id + ">";

            await ReplyAsync(x + " deleted");


        }
    }
}

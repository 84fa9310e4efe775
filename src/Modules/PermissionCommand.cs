/*
 * Handles the padd command. A caller already in the settings file's Permissions array, or holding
 * one fixed id, can add another guild member's id to that array. The whole settings object is
 * serialised back indented, so other keys in the file are kept.
 */
using Discord.Commands;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Discord.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Discord;

namespace QuanoVik.Modules
{
    public class PermissionCommand : ModuleBase<SocketCommandContext>
    {
        [Command("padd")]
        public async Task AddPermissonTask(IGuildUser user)
        {
            var user2 = Context.User as SocketGuildUser;
            var jsonObject = JsonConvert.DeserializeObject(File.ReadAllText(VariableStorage.settings));
            // Ids are stored and compared as strings, as in the other staff commands.
            JArray permissions = (JArray)((JObject)jsonObject)["Permissions"];
            bool hasPermission = permissions.Values<string>().Contains(user2.Id.ToString());

            if (hasPermission || user2.Id == 183654952567177217)
            {
                // There is no check for an existing entry, so running padd twice for the same
                // member stores the id twice.
                permissions.Add(user.Id.ToString());
                File.WriteAllText(VariableStorage.settings, JsonConvert.SerializeObject(jsonObject, Formatting.Indented));
                await ReplyAsync(user.Mention + " got permission");
            }
            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - Padd");
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
        }
    }
}

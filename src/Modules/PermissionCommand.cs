using Discord.Commands;
using System.IO;
using System.Threading.Tasks;
using Discord.WebSocket;
using Newtonsoft.Json;
using Discord;

namespace QuanoVik.Modules
{
    class PermissionCommand : ModuleBase<SocketCommandContext>
    {
        [Command("padd")]
        public async Task AddPermissonTask(IGuildUser user)
        {
            // The parsed settings are not used yet, so this command changes nothing.
            var jsonObject = JsonConvert.DeserializeObject(File.ReadAllText(VariableStorage.settings));
        }
    }
}

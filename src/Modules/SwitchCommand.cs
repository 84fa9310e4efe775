/*
 * Handles the switch command. It first reads the settings JSON to check whether the caller may use
 * the command, then either sets one of two boolean flags in that file or reports both flags. A
 * caller gets permission if their ID, as a string, is among the values of the Permissions
 * property, or if it equals a single hard-coded ID. Each action reads the file again, and each
 * write replaces the whole file with re-serialized, indented JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Discord.Commands;
using Discord.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuanoVik.Modules
{
    public class SwitchCommand : ModuleBase<SocketCommandContext>
    {
        [Command("switch")]
        public async Task SwitchTask(string switchname = "", bool switchpos = false)
        {
            SocketGuildUser user = Context.User as SocketGuildUser;
            var file = VariableStorage.settings;
            bool hasPermission = false;

            // This reader is closed before any branch runs, so the later reads and writes of the
            // same file don't overlap this open handle.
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

            // The hard-coded ID passes even when the Permissions list is empty or doesn't include
            // it.
            if (hasPermission || user.Id == 183654952567177217)
            {
                if (switchname == "ru")
                {
                    // The file is parsed as a dynamic object so the flag can be set by key. Keys
                    // not touched here are written back with their values, only reformatted.
                    dynamic json = JsonConvert.DeserializeObject(File.ReadAllText(VariableStorage.settings));
                    json["SwitchRU"] = switchpos;
                    string output = JsonConvert.SerializeObject(json, Formatting.Indented);
                    File.WriteAllText(VariableStorage.settings, output);

                    await ReplyAsync("RankUp = " + switchpos);
                }

                if (switchname == "rd")
                {
                    dynamic json = JsonConvert.DeserializeObject(File.ReadAllText(VariableStorage.settings));
                    json["SwitchRD"] = switchpos;
                    string output = JsonConvert.SerializeObject(json, Formatting.Indented);
                    File.WriteAllText(VariableStorage.settings, output);

                    await ReplyAsync("RankDown = " + switchpos);
                }

                // With no name given, both flags are read back as they stand in the file. For
                // example, the reply might be "Switchru = True" on one line and "Switchrd = False"
                // on the next.
                if (switchname == "")
                {
                    using (StreamReader Readerfile = File.OpenText(VariableStorage.settings))
                    using (JsonTextReader readerjson = new JsonTextReader(Readerfile))
                    {
                        var Settings = (JObject)JToken.ReadFrom(readerjson);
                        var RSwitch = new JProperty(Settings.Property("SwitchRU"));
                        var DSwitch = new JProperty(Settings.Property("SwitchRD"));
                        await ReplyAsync($"Switchru = {RSwitch.Value}\nSwitchrd = {DSwitch.Value}");
                    }
                }
            }

            else
            {
                // A denied attempt is written to the console with the switch name that was
                // requested.
                Console.WriteLine(Context.User.Username + " tried to use command - Switch " + switchname);
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
        }
    }
}

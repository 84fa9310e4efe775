/*
 * Handles the reduce command, which subtracts points from a member's stored TotalPoints and
 * reports any rank change. After the same Permissions check as the other staff commands, it reads
 * the member's json file under PlayerDirectory and writes the new total back. It then finds the
 * old and new rank by looking each total up in eight requirement lists. A direct message with an
 * embed goes out only when the SwitchRD setting is on and the rank name differs. The channel
 * always gets a short confirmation.
 */
using Discord;
using Discord.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Discord.WebSocket;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuanoVik.Modules
{
    public class ReducePointsCommand : ModuleBase<SocketCommandContext>
    {
        [Command("reduce")]
        public async Task ReduceTask(IGuildUser user, int points)
        {

            var user2 = Context.User as SocketGuildUser;
            string jsonSettings = VariableStorage.settings;

            // This parsed copy is kept for reading SwitchRD further down. The permission check
            // below reads the same file a second time.
            JObject settings = JObject.Parse(File.ReadAllText(jsonSettings));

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

                string name = user.Id.ToString();
                string filePath = VariableStorage.PlayerDirectory + user.Id + ".json";

                // If the player file is missing, File.OpenText throws, so nothing is written and
                // no reply is sent.
                using (StreamReader StreamFile = File.OpenText(VariableStorage.PlayerDirectory + name + ".json"))
                using (JsonTextReader reader = new JsonTextReader(StreamFile))
                {
                    JObject user3 = (JObject)JToken.ReadFrom(reader);
                    int oldp = Convert.ToInt32(new JProperty(user3.Property("TotalPoints")).Value);

                    // No lower bound is applied. A total of 10 reduced by 25 is stored as -15, and
                    // a negative points argument raises the total instead.
                    int newp = oldp - points;

                    // The reader's stream is closed before the file is read again and overwritten,
                    // so the open handle does not block File.WriteAllText.
                    StreamFile.Close();
                    dynamic jsonObject = JsonConvert.DeserializeObject(File.ReadAllText(filePath));
                    jsonObject["TotalPoints"] = newp;
                    string output = JsonConvert.SerializeObject(jsonObject);
                    File.WriteAllText(filePath, output);

                    // Index i in rank lines up with index i in VariableStorage.Ranks, so the
                    // position of the list containing a total picks that total's rank name.
                    int[][] rank = new int[8][];

                    rank[0] = VariableStorage.TurkeyReq;
                    rank[1] = VariableStorage.AmberReq;
                    rank[2] = VariableStorage.JadeReq;
                    rank[3] = VariableStorage.AmethystReq;
                    rank[4] = VariableStorage.TopazReq;
                    rank[5] = VariableStorage.SapphireReq;
                    rank[6] = VariableStorage.RubyReq;
                    rank[7] = VariableStorage.OnyxReq;


                    // A total in none of the lists counts as the lowest rank when negative and as
                    // the highest otherwise.
                    int oldi = oldp < 0 ? 0 : 7;
                    int newi = newp < 0 ? 0 : 7;

                    // Lists are searched from index 0 upward and the first hit wins. For example,
                    // if 40 appears only in AmberReq, an old total of 40 gives oldi 1.
                    for (int i = 0; i <= 7; i++)
                    {
                        if (rank[i].Contains(oldp))
                        {
                            oldi = i;
                            break;
                        }
                    }

                    for (int i = 0; i <= 7; i++)
                    {
                        if (rank[i].Contains(newp))
                        {
                            newi = i;
                            break;
                        }
                    }

                    String oldrank = VariableStorage.Ranks[oldi];
                    String newrank = VariableStorage.Ranks[newi];


                    // The embed names the old rank as lost and the new rank as current, and states
                    // the points removed and the new total.
                    var rankdown = new EmbedBuilder()
                    .WithColor(Color.DarkMagenta)
                        .WithTitle("You lost " + oldrank + " rank" + "\nnow you have " + newrank + " rank")
                        .WithDescription("You lost " + points + " points" + "\nNow you have: " + newp + " points")
                        .WithImageUrl("https://media.giphy.com/media/jgxhPwbyoncY0/giphy.gif");



                    // SwitchRD in Settings.json, as !switch rd sets it; the message goes out only
                    // when the rank name actually changes.
                    if ((bool)settings["SwitchRD"] && oldrank != newrank)
                    {
                        await user.SendMessageAsync("", false, rankdown.Build());
                        Console.WriteLine(user + " lost " + oldrank + " rank " +"\ncurrent rank: " + newrank );
                    }

                    await ReplyAsync(user.Username + " lost " + points + " points");
                }

            }

            else
            {
                Console.WriteLine(Context.User.Username + " tried to use command - Reduce");

                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");

            }

        }
    }
}

/*
 * Handles the Add command, which adds a signed number of points to a guild member's stored record
 * and may message them about a new rank. The sender is checked first against the Permissions list
 * in the settings JSON, or a fixed ID. Then the member's JSON file in the player directory is
 * read, its totals are updated for the current month, and the file is written back. The old and
 * new totals are each mapped to a rank index through the rank requirement arrays. A rank-up embed
 * goes out by direct message when SwitchRU in settings is true and the index rose, and every run
 * that passes the check replies in the channel.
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
	public class AddPointsCommand : ModuleBase<SocketCommandContext>
	{
		/// <summary>
		/// The command service parses the arguments from the message: a guild member, then an
		/// integer, which may be negative.
		/// </summary>
		[Command("Add")]
		public async Task AddPointsTask(IGuildUser user, int points)
		{
            var senderuser = Context.User as SocketGuildUser;

            var jsonPath = VariableStorage.settings;
            var json = File.ReadAllText(jsonPath);
            // Settings are parsed here for the SwitchRU flag read later, and read again below for
            // the permission check.
            var obj = JObject.Parse(json);
            bool hasPermission = false;

            using (StreamReader file = File.OpenText(jsonPath))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                JObject o2 = (JObject)JToken.ReadFrom(reader);

                // The sender's ID, as a string, must match one of the values under Permissions. A
                // sender not listed stays without permission unless they are the fixed ID checked
                // next.
                JProperty permissions = new JProperty(o2.Property("Permissions"));
                if (permissions.Values().ToArray().Contains(senderuser.Id.ToString()))
                {
                    hasPermission = true;
                }
            }

            if ((hasPermission == true) || (senderuser.Id == 183654952567177217))
			{
                string userId = user.Id.ToString();
                // Each member has one record file named by their numeric ID, so ID 42 maps to
                // PlayerDirectory + "42.json".
                string filelocation = VariableStorage.PlayerDirectory + userId + ".json";
                if (File.Exists(filelocation))
                {
                    using (StreamReader file = File.OpenText(filelocation))
                    using (JsonTextReader reader = new JsonTextReader(file))
                    {
                        JObject o2 = (JObject)JToken.ReadFrom(reader);
                        // TotalPoints is read before any write, so oldPoints and newPoints stay
                        // the totals before and after the add, and the rank lookup below uses them
                        // even after the file is rewritten.
                        int oldPoints = Convert.ToInt32(new JProperty(o2.Property("TotalPoints")).Value);
                        int newPoints = oldPoints + points;

                        // When the stored month differs from VariableStorage.fordate, the monthly
                        // count restarts at just the points added and CurrentMonth moves forward.
                        // For example, TotalPoints 40 plus 15 in a new month writes TotalPoints
                        // "55" and MonthPoints "15". Values are stored as strings on this path and
                        // as numbers on the other.
                        if (o2.Property("CurrentMonth").Value.ToString() != VariableStorage.fordate)
                        {
                            // The reader is closed before the file is read again and overwritten.
                            reader.Close();
                            dynamic jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(filelocation));
                            jsonObj["TotalPoints"] = newPoints.ToString();
                            jsonObj["MonthPoints"] = points.ToString();
                            jsonObj["LastDate"] = VariableStorage.LastDate;
                            jsonObj["CurrentMonth"] = VariableStorage.fordate;
                            string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);
                            File.WriteAllText(filelocation, output);
                        }
                        // o2 is the object read before the write above, so this test is the exact
                        // opposite of the one before it and only one of the two branches runs.
                        if (o2.Property("CurrentMonth").Value.ToString() == VariableStorage.fordate)
                        {
                            // In the same month the points accumulate: MonthPoints 10 plus 15
                            // writes 25. CurrentMonth stays as stored.
                            int oldmonthpoints = Convert.ToInt32(new JProperty(o2.Property("MonthPoints")).Value);
                            int newmonthpoints = oldmonthpoints + points;

                            file.Close();
                            dynamic jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(filelocation));
                            jsonObj["TotalPoints"] = newPoints;
                            jsonObj["MonthPoints"] = newmonthpoints;
                            jsonObj["LastDate"] = VariableStorage.LastDate;
                            string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);
                            File.WriteAllText(filelocation, output);
                            
                        }



                        // All seven embeds are built on every run, and only the one matching the
                        // new rank is sent. The "need" figure counts down to the next threshold
                        // written in the text: 30 points gives 50 - 30 = 20 to reach Jade.
                        var rankup = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Amber" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points\n" + "You need " + (50 - newPoints) + " points to reach " + "Jade rank")
                        .WithColor(Color.LightOrange)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        var rankupjade = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Jade" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points\n" + "You need " + (100 - newPoints) + " points to reach " + "Amethyst rank")
                        .WithColor(Color.Green)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        var rankupamethyst = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Amethyst" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points\n" + "You need " + (250 - newPoints) + " points to reach " + "Topaz rank")
                        .WithColor(Color.DarkPurple)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        var rankuptopaz = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Topaz" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points\n" + "You need " + (500 - newPoints) + " points to reach " + "Sapphire rank")
                        .WithColor(Color.Orange)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        var rankupsapphire = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Sapphire" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points\n" + "You need " + (750 - newPoints) + " points to reach " + "Ruby rank")
                        .WithColor(Color.DarkBlue)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        var rankupruby = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Ruby" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points\n" + "You need " + (1000 - newPoints) + " points to reach " + "Onyx rank")
                        .WithColor(Color.Red)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        var rankuponyx = new EmbedBuilder()
                        .WithTitle("Congratulations you reached " + "Onyx" + " rank!")
                        .WithDescription("Now you have: " + newPoints + " points")
                        .WithColor(Color.Default)
                        .WithImageUrl("https://media.giphy.com/media/ehhuGD0nByYxO/giphy.gif");

                        // Index order matters. A rank index is the position of the first array
                        // here that contains a total, and a higher index means a higher rank,
                        // which the afterrank > prank test depends on.
                        int[][] rankreqs = { VariableStorage.TurkeyReq, VariableStorage.AmberReq, VariableStorage.JadeReq, VariableStorage.AmethystReq, VariableStorage.TopazReq, VariableStorage.SapphireReq, VariableStorage.RubyReq, VariableStorage.OnyxReq };

                        // A total in none of the arrays counts as the lowest rank when negative
                        // and as the highest otherwise.
                        int prank = oldPoints < 0 ? 0 : 7;
                        int afterrank = newPoints < 0 ? 0 : 7;

                        // Lookup is by exact membership of the total, not by comparison with a
                        // threshold, so each array must list every total that belongs to its rank.
                        // For example, if AmberReq holds 45 and JadeReq holds 55, going from 45 to
                        // 55 gives prank 1 and afterrank 2.
                        for (var i = 0; i <= 7; i++)
                        {
                            if (rankreqs[i].Contains(oldPoints))
                            {
                                prank = i;
                                break;
                            }
                        }
                        for (var i = 0; i <= 7; i++)
                        {
                            if (rankreqs[i].Contains(newPoints))
                            {
                                afterrank = i;
                                break;
                            }
                        }
                        // This name decides which embed is sent, so the names in
                        // VariableStorage.Ranks must match the literals compared below. An index
                        // whose name matches none of them sends nothing.
                        string newrank = VariableStorage.Ranks[afterrank];

                        // SwitchRU in Settings.json, as !switch ru sets it. Messages go out only
                        // when it is true and the member has moved up to a higher rank.
                        if (((bool)obj["SwitchRU"] == true) && (afterrank > prank))
                        {
                            // At most one of these tests can match, since newrank holds a single
                            // name.
                            if (newrank == "Amber")
                            {
                                await user.SendMessageAsync("", false, rankup.Build());
                                Console.WriteLine(user.Username + " reached Amber rank!");
                            }
                            if (newrank == "Jade")
                            {
                                await user.SendMessageAsync("", false, rankupjade.Build());
                                Console.WriteLine(user.Username + " reached Jade rank!");
                            }
                            if (newrank == "Amethyst")
                            {
                                await user.SendMessageAsync("", false, rankupamethyst.Build());
                                Console.WriteLine(user.Username + " reached Amethyst rank!");
                            }
                            if (newrank == "Topaz")
                            {
                                await user.SendMessageAsync("", false, rankuptopaz.Build());
                                Console.WriteLine(user.Username + " reached Topaz rank!");
                            }
                            if (newrank == "Sapphire")
                            {
                                await user.SendMessageAsync("", false, rankupsapphire.Build());
                                Console.WriteLine(user.Username + " reached Sapphire rank!");
                            }
                            if (newrank == "Ruby")
                            {
                                await user.SendMessageAsync("", false, rankupruby.Build());
                                Console.WriteLine(user.Username + " reached Ruby rank!");
                            }
                            if (newrank == "Onyx")
                            {
                                await user.SendMessageAsync("", false, rankuponyx.Build());
                                Console.WriteLine(user.Username + " reached Onyx rank!");
                            }
                        }
                    }
                    // Sent after the record is written and after any direct message, for any
                    // points value, including zero or negative.
                    await ReplyAsync(points + " points added to " + user.Mention);
                }
                // The file still exists after the write above, so only a missing record reaches
                // this branch.
                if (!File.Exists(filelocation))
                {
                    Console.WriteLine(user.Username + " doesn't exist in database");
                    await ReplyAsync("Error");
                }
            }
            else
            {
                // Denied attempts are logged to the console with the sender's name.
                Console.WriteLine(Context.User.Username + " tried to use command - Add");
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
		}
	}
}

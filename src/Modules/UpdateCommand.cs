/*
 * Handles an "update" bot command that rebuilds a points leaderboard in one fixed Discord channel.
 * After a permission check against the settings file, it clears recent messages in that channel.
 * It then writes one temporary text file per player JSON file; each name starts with the player's
 * total points and each content is the player's ID. Those temp files are read back in descending
 * order of a key built from their names, each player is looked up in the guild and sorted into one
 * of eight point tiers, and each temp file is deleted. Finally only the tiers that received at
 * least one player are posted, highest tier first.
 */
namespace QuanoVik.Modules
{
    using Discord;
    using System;

    using System.IO;
    using System.Threading.Tasks;
    using Discord.Commands;
    using Discord.WebSocket;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Linq;

    public class UpdateCommand : ModuleBase<SocketCommandContext>
    {
        /// <summary>
        /// The whole command runs in one call: permission check, channel cleanup, temp-file
        /// staging, tier building and posting, in that order, since the posting step reads the temp
        /// files written earlier.
        /// </summary>
        [Command("update")]
        public async Task UpdateTask()
        {
            // The cast yields null outside a guild, and the ID checks below read socketUser.Id, so
            // the command expects to be run from a guild channel.
            var socketUser = Context.User as Discord.WebSocket.SocketGuildUser; 
            string settingsLoc = VariableStorage.settings;
            bool hasPermission = false;

            using (StreamReader sr = File.OpenText(settingsLoc))
            {
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    // Copies the "Permissions" property of the settings object; Values() then
                    // enumerates the entries held under it, which are compared with the caller's
                    // ID as a string.
                    var jObjectSettings = new JProperty(((JObject)JToken.ReadFrom(reader)).Property("Permissions"));
                    var arraySettings = jObjectSettings.Values().ToArray();
                    if (arraySettings.Contains(socketUser.Id.ToString()))
                    {
                        hasPermission = true;
                    }
                }
            }

            // Access is granted either by the settings list or by one hard-coded user ID that
            // bypasses it.
            if (hasPermission == true || socketUser.Id == 183654952567177217)
            {
                string path = VariableStorage.PlayerDirectory;
                DirectoryInfo di = new DirectoryInfo(path);

                FileInfo[] rgFiles;

                // Fetches up to 51 of the most recent messages from the fixed leaderboard channel;
                // FlattenAsync merges the returned pages into one sequence.
                var messages = await (Context.Client.GetChannel(345368216513806341) as ISocketMessageChannel).GetMessagesAsync(51).FlattenAsync(); 
                // Bulk delete takes only messages younger than two weeks; older ones go one at a time.
                var old = messages.Where(m => m.CreatedAt < DateTimeOffset.UtcNow.AddDays(-14)).ToList();
                // Except(old) leaves only messages at most fourteen days old for the bulk call.
                await (Context.Client.GetChannel(345368216513806341) as ITextChannel).DeleteMessagesAsync(messages.Except(old));
                foreach (var message in old) await message.DeleteAsync();

                // Builds the file path as PlayerDirectory plus the bare file name, so
                // PlayerDirectory must end with a path separator.
                foreach (FileInfo file in di.GetFiles())
                {

                    using (StreamReader sr = File.OpenText(path + file.Name))
                    {
                        using (JsonTextReader reader = new JsonTextReader(sr))
                        {
                            JObject jObject = (JObject)JToken.ReadFrom(reader);
                            JProperty TotalPoints = new JProperty(jObject.Property("TotalPoints"));
                            // Trim strips any of the characters '.', 'j', 's', 'o', 'n' from both
                            // ends, which removes the ".json" extension from a numeric ID name;
                            // for example "12345.json" with TotalPoints 30 gives "30 12345.txt".
                            string temploc = VariableStorage.temporaryloc + TotalPoints.Value + " " + file.Name.Trim(new char[] { '.', 'j', 's', 'o', 'n' })+".txt";
                            File.Create(temploc).Dispose(); 
                            // The temp file holds only the player's ID, which the posting loop
                            // uses to reopen the player's JSON file.
                            File.WriteAllText(temploc, file.Name.Trim(new char[] { '.', 'j', 's', 'o', 'n' }));
                            sr.Close();
                        }
                    }
                }

                // Reads back every file in the temporary folder, including any left there before
                // this run.
                var dir = new System.IO.DirectoryInfo(VariableStorage.temporaryloc);
                rgFiles = dir.GetFiles();

                // Each tier embed carries its title, thumbnail, colour and point range; players
                // are added to it as fields in the loop below.
                var turkey = new EmbedBuilder()
                .WithTitle("Turkey")
                .WithThumbnailUrl("http://www.jewelrywise.com/content/articles-horizontal/15.14-turquoise.jpg")
                .WithDescription("0-24 points")
                .WithColor(Color.Teal);
                var amber = new EmbedBuilder()
                .WithTitle("Amber")
                .WithThumbnailUrl("https://amberregina.com/wp-content/uploads/2014/03/baltic_amber_ring_adjustable_silver_16.jpg")
                .WithDescription("25-49 points")
                .WithColor(Color.LightOrange);
                var jade = new EmbedBuilder()
                .WithTitle("Jade")
                .WithThumbnailUrl("https://tendenciasjoyeria.com/wp-content/uploads/2016/07/jade-redondeado-istock-600x528.jpg")
                .WithDescription("50-99 points")
                .WithColor(Color.Green);
                var amethyst = new EmbedBuilder()
                .WithTitle("Amethyst")
                .WithThumbnailUrl("https://www.jewelsforme.com/images/articles/amethyst.png")
                .WithDescription("100-249 points")
                .WithColor(Color.DarkPurple);
                var topaz = new EmbedBuilder()
                .WithTitle("Topaz")
                .WithThumbnailUrl("https://3.imimg.com/data3/RC/HX/MY-14577363/golden-topaz-sunhela-250x250.png")
                .WithDescription("250-499 points")
                .WithColor(Color.Orange);
                var sapphire = new EmbedBuilder()
                .WithTitle("Sapphire")
                .WithThumbnailUrl("https://lh6.ggpht.com/_g-DJ_tt5KpgyLl0W7FhDgiY7S4rHEG7FeaiFM5VL23MPYG97glO1CZvrp1KzzwDHD0e=w300")
                .WithDescription("500-749 points")
                .WithColor(Color.DarkBlue);
                var ruby = new EmbedBuilder()
                .WithTitle("Ruby")
                .WithThumbnailUrl("https://www.gempundit.com/media/wysiwyg/img/ruby.png")
                .WithDescription("750-999 points")
                .WithColor(Color.Red);
                var onyx = new EmbedBuilder()
                .WithTitle("Onyx")
                .WithThumbnailUrl("https://www.blueskypensions.uk/crystal/calculator/site/assets/crystal--onyx-b1f02fdaf818cafa463a3953cb62100f627d85099aba2fcc1a2fdfa4a9f510aa.png")
                .WithDescription("1000 and more points")
                .WithColor(Color.Default);

                // One flag per tier records whether that tier got at least one field, so empty
                // tiers are not posted.
                var turkeybool = false;
                var amberbool = false;
                var jadebool = false;
                var amethystbool = false;
                var topazbool = false;
                var sapphirebool = false;
                var rubybool = false;
                var onyxbool = false;
                // Sorts by a key that VariableStorage.PadNumbers derives from each temp file's
                // string form, whose name begins with the point total; this order decides the
                // order of fields inside each tier.
                foreach (var file in rgFiles.OrderByDescending(x => VariableStorage.PadNumbers(x.ToString())))
                {
                    var rankfile = File.ReadAllText(VariableStorage.temporaryloc + file.Name);
                    string playerdestination = VariableStorage.PlayerDirectory + rankfile + ".json";
                    int TotalPoints = 0;
                    int MonthPoints = 0;
                    string LastDate;

                    using (StreamReader sr = File.OpenText(playerdestination))
                    {
                        using (JsonTextReader reader = new JsonTextReader(sr))
                        {
                            JObject jObject = (JObject)JToken.ReadFrom(reader);
                            JProperty totalpoints = new JProperty(jObject.Property("TotalPoints"));
                            JProperty currentmonth = new JProperty(jObject.Property("CurrentMonth"));
                            JProperty lastdate = new JProperty(jObject.Property("LastDate"));
                            // Month points count only when the stored CurrentMonth equals
                            // VariableStorage.fordate; otherwise MonthPoints stays 0.
                            if (currentmonth.Value.ToString() == VariableStorage.fordate)
                            {
                                JProperty monthpoints = new JProperty(jObject.Property("MonthPoints"));
                                MonthPoints = Convert.ToInt32(monthpoints.Value);
                            }
                            TotalPoints = Convert.ToInt32(totalpoints.Value);
                            LastDate = lastdate.Value.ToString();
                        }
                    }
                    // The ID text is parsed as a signed 64-bit number first and then converted, so
                    // a negative value makes the unsigned conversion throw.
                    var IDAsUlong = Convert.ToUInt64(Convert.ToInt64(rankfile));
                    var guildUser = await (Context.Guild as IGuild).GetUserAsync(IDAsUlong);
                    // A player who has left the guild is not listed; the temp file still goes.
                    if (guildUser == null)
                    {
                        file.Delete();
                        continue;
                    }
                    // The eight ranges do not overlap, so each player lands in at most one tier;
                    // for example 30 points falls only in the 25-49 check. A negative total
                    // matches none, and its temp file is still deleted below.
                    if ((TotalPoints >= 0) && (TotalPoints <= 24))
                    {
                        turkey.AddField("" + guildUser.Username + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        turkeybool = true;
                    }
                    if ((TotalPoints >= 25) && (TotalPoints <= 49))
                    {
                        amber.AddField("" + guildUser.Username + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        amberbool = true;
                    }
                    if ((TotalPoints >= 50) && (TotalPoints <= 99))
                    {
                        // From this tier upward the field name is the guild user's string form
                        // rather than Username as in the two lower tiers.
                        jade.AddField("" + guildUser + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        jadebool = true;
                    }
                    if ((TotalPoints >= 100) && (TotalPoints <= 249))
                    {
                        amethyst.AddField("" + guildUser + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        amethystbool = true;
                    }
                    if ((TotalPoints >= 250) && (TotalPoints <= 499))
                    {
                        topaz.AddField("" + guildUser + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        topazbool = true;
                    }
                    if ((TotalPoints >= 500) && (TotalPoints <= 749))
                    {
                        sapphire.AddField("" + guildUser + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        sapphirebool = true;
                    }
                    if ((TotalPoints >= 750) && (TotalPoints <= 999))
                    {
                        ruby.AddField("" + guildUser + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        rubybool = true;
                    }
                    if (TotalPoints >= 1000)
                    {
                        onyx.AddField("" + guildUser + "", "Total Points: " + TotalPoints + "\nThis month points: " + MonthPoints + "\nLast time points added: " + LastDate);
                        onyxbool = true;
                    }
                    // Deleting each processed temp file empties the temporary folder so the next
                    // run stages fresh entries.
                    file.Delete();
                }
                // Both arrays list the tiers from highest to lowest in the same order, so an index
                // in one matches the same tier in the other.
                var validelist = new bool[] { onyxbool, rubybool, sapphirebool, topazbool, amethystbool, jadebool, amberbool, turkeybool };
                var ranklist = validelist.ToList();

                var embedarray = new Embed[] { onyx.Build(), ruby.Build(), sapphire.Build(), topaz.Build(), amethyst.Build(), jade.Build(), amber.Build(), turkey.Build() };
                var embedlist = embedarray.ToList();

                // Loops once per true flag; the loop variable is always true, so it serves only as
                // the value searched for.
                foreach (var line in validelist.Where(x => x.Equals(true)))
                {
                    // IndexOf finds the first remaining true flag. For example, with flags for
                    // ruby and jade set, the first pass finds index 1 (ruby) and removes it, so
                    // jade's index drops from 5 to 4 and the second pass finds it there.
                    var ranklistindex = ranklist.IndexOf(line);
                    await (Context.Client.GetChannel(345368216513806341) as ISocketMessageChannel).SendMessageAsync("", false, embedlist[ranklistindex]);

                    // Removing the same index from both lists keeps flags and embeds aligned for
                    // the next IndexOf search.
                    ranklist.RemoveAt(ranklistindex);
                    embedlist.RemoveAt(ranklistindex);
                    // Blocks the thread for 1.1 seconds between posts, spacing the embed messages
                    // apart.
                    System.Threading.Tasks.Task.Delay(1100).Wait();
                }
            }
            else
            {
                // Denied attempts are logged to the console with the caller's name and answered in
                // the channel where the command was used.
                Console.WriteLine(Context.User.Username + " tried to use command - Update");
                await ReplyAsync(Context.User.Mention + " doesn't have permission to use this command");
            }
        }
    }
}

/*
 * Handles the status command, a diagnostic that walks each subdirectory of PlayerDirectory. For
 * each subdirectory it reports whether its TotalPoints.txt and month file can be read as integers
 * and written back unchanged. Callers need the guild role named Tester or one fixed id; anyone
 * else gets no reply. Each read and write step posts its own Works or Error message, so one
 * subdirectory produces a mention plus up to four status lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Discord.Commands;
using Discord.WebSocket;
using System.IO;
using Discord;

namespace QuanoVik.Modules
{
    public class StatusCommand : ModuleBase<SocketCommandContext>
    {


        [Command("status")]
        public async Task StatusTask()
        {
            var senderuser = Context.User as SocketGuildUser;
            // If the guild has no role named Tester, roleitem is null and the Contains check
            // fails, so only the fixed id gets through.
            var roleitem = senderuser.Guild.Roles.FirstOrDefault(x => x.Name == "Tester");


            if (senderuser.Roles.Contains(roleitem) || senderuser.Id == 183654952567177217)
            {

              
                DirectoryInfo di = new DirectoryInfo(VariableStorage.PlayerDirectory);

                foreach (var dirdir in di.GetDirectories())
                {
                    string id = "<@" + dirdir.Name + ">";

                    await ReplyAsync(id);
                    // The month file's name comes from VariableStorage.datetxt, joined to the
                    // subdirectory path.
                    string mfile = VariableStorage.PlayerDirectory + dirdir.Name + "/" + VariableStorage.datetxt;


                    string tfile = VariableStorage.PlayerDirectory + dirdir.Name + @"//TotalPoints.txt";
                    try
                    {
                        string text = File.ReadAllText(tfile);

                        int totalpointsint = Convert.ToInt32(text);
                        await ReplyAsync("Get total points - Works :o:");
                        try
                        {
                            // The value just parsed is written back as is, so a file holding 007
                            // is rewritten as 7.
                            File.WriteAllText(tfile, totalpointsint.ToString());
                            await ReplyAsync("Write total points - Works :o:");
                        }
                        catch
                        {
                            await ReplyAsync("Write total points - Error :x:");
                        }
                        // This blocks the handler's thread for five seconds between the total and
                        // month checks of each subdirectory.
                        System.Threading.Tasks.Task.Delay(5000).Wait(5000);
                        try
                        {
                            string monthtext = File.ReadAllText(mfile);
                            int monthpointsint = Convert.ToInt32(monthtext);

                            await ReplyAsync("Get month points - Works :o:");
                            try
                            {
                                File.WriteAllText(mfile, monthpointsint.ToString());
                                await ReplyAsync("Write month points - Works :o:");
                            }
                            catch
                            {
                                await ReplyAsync("Write month points - Error :x:");
                            }
                        }
                        catch
                        {
                            await ReplyAsync("Get month points - Error :x:");
                        }

                    }
                    catch
                    {
                        // When the total file cannot be read or parsed, its write test is skipped.
                        // The month file is still checked, after the same five-second pause.
                        await ReplyAsync("Get total points - Error :x:");
                        System.Threading.Tasks.Task.Delay(5000).Wait(5000);
                        try
                        {
                            string id3 = File.ReadAllText(mfile);
                            int monthpointsint = Convert.ToInt32(id3);

                            await ReplyAsync("Get month points - Works :o:");
                            try
                            {
                                File.WriteAllText(mfile, monthpointsint.ToString());
                                await ReplyAsync("Write month points - Works :o:");
                            }
                            catch
                            {
                                await ReplyAsync("Write month points - Error :x:");
                            }
                        }
                        catch
                        {
                            await ReplyAsync("Get month points - Error :x:");
                        }

                    }

                }

            }
        }
    }
}

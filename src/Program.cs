/*
 * Runs a Discord bot: RunBotAsync configures the client, attaches two MessageReceived handlers and
 * the log handler, loads command modules, logs in and then waits forever. Both handlers see every
 * message. Messagereceived logs and reacts to messages in a channel named after their author.
 * HandleCommandAsync sends prefixed messages to the command service. All three append to the file
 * at VariableStorage.logLoc.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.Net.Rest;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;


namespace QuanoVik
{
    class Program
    {

        private DiscordSocketClient _client;
        private CommandService _commands;
        private IServiceProvider _services;


        static void Main(string[] args)
            => new Program().RunBotAsync().GetAwaiter().GetResult();

        public async Task RunBotAsync()
        {
            // MessageContent lets arg.Content hold the text, and GuildMembers with
            // AlwaysDownloadUsers makes the client fetch member lists.
            var config = new DiscordSocketConfig { GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent | GatewayIntents.GuildMembers, AlwaysDownloadUsers = true };
            string api = Environment.GetEnvironmentVariable("DISCORD_API");
            // When DISCORD_API is set, every REST client uses that base URL and ignores the URL
            // the library passes in.
            if (api != null) config.RestClientProvider = url => DefaultRestClientProvider.Instance(api);
            _client = new DiscordSocketClient(config);
            _commands = new CommandService();
            _services = new ServiceCollection()
                .AddSingleton(_client)
                .AddSingleton(_commands)
                .BuildServiceProvider();

            string Bottoken = "YOUR_BOT_TOKEN";

            _client.Log += Log;

            _client.MessageReceived+= Messagereceived;

            await RegisterCommandsAsync();

            await _client.LoginAsync(Discord.TokenType.Bot, Bottoken, true);

            await _client.StartAsync();

            // Blocks forever so Main never returns and the gateway connection stays open.
            await Task.Delay(-1);
        }




        private async Task Messagereceived(SocketMessage arg)
        {
            Emoji emojinormal = new Emoji("🤔");
            Emoji emojiswear = new Emoji("👿");

            string inputlogger = "Received message from" + arg.Author + " It says: " + arg.Content + Environment.NewLine;
            // Matches when the channel name, trimmed of '@' at both ends, equals the author's
            // name, and the author is not the one excluded ID.
            if (arg.Channel.Name.Trim('@') == arg.Author.ToString() && arg.Author.Id != 183654952567177217)
            {
                Console.WriteLine("Received message from " + arg.Author + " It says: " + arg.Content);
                File.AppendAllText(VariableStorage.logLoc, inputlogger);

                // Lowercasing makes the word check case-insensitive, and each matching message
                // gets exactly one reaction.
                if (arg.Content.ToLower().Contains("fuck"))
                {
                    await arg.AddReactionAsync(emojiswear);
                }
                else
                {
                    await arg.AddReactionAsync(emojinormal);
                }
            }

        }



        private Task Log(LogMessage arg)
        {
            var outputnotification = (arg.ToString(timestampKind: DateTimeKind.Local) + Environment.NewLine);
            // AppendAllText creates the log file if it is missing, but throws if the Database
            // folder does not exist.
            File.AppendAllText(VariableStorage.logLoc, outputnotification);
            Console.WriteLine(arg);
            return Task.CompletedTask;
        }

        public async Task RegisterCommandsAsync()
        {
            _client.MessageReceived += HandleCommandAsync;
            // Modules get their constructor dependencies from _services, which holds only the
            // client and command service.
            await _commands.AddModulesAsync(Assembly.GetEntryAssembly(), _services);
        }

        private async Task HandleCommandAsync(SocketMessage arg)
        {
            var message = arg as SocketUserMessage;
            if (message == null || message.Author.IsBot) return;
            int argPos = 0;

            // argPos ends just past the prefix, so "!ping" is parsed from index 1.
            if (message.HasStringPrefix("!", ref argPos) || message.HasMentionPrefix(_client.CurrentUser, ref argPos))
            {
                var context = new SocketCommandContext(_client, message);
                var result = await _commands.ExecuteAsync(context, argPos, _services);

                // Failures include unknown commands, so "!foo" logs its error reason.
                if (!result.IsSuccess)
                {
                    File.AppendAllText(VariableStorage.logLoc, result.ErrorReason + Environment.NewLine);
                    Console.WriteLine(result.ErrorReason);
                }
            }

        }

    }
}

/*
 * Declares a command module with no commands, so it adds nothing that can be invoked.
 */
using Discord;
using Discord.Commands;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using Discord.Audio;
using Discord.WebSocket;
using Newtonsoft.Json;

namespace QuanoVik.Modules
{
    public class FixCommand : ModuleBase<SocketCommandContext>
    {
    }
}

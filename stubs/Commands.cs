/*
 * Stand-in for the game's API: the chat-command builder, its argument parsers and results
 * (Vintagestory.API.Common). A typed line runs through ChatCommand.Execute: subcommand by name or
 * alias, then one word per declared argument; a missing required or unparsable argument is an
 * error result and the handler is not called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vintagestory.API.Common
{
    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    /// <summary>
    /// The game's EnumCommandStatus has further values, such as Deferred and NoSuchCommand; in this
    /// stub there are only Success and Error, so a handler can only succeed or fail at once.
    /// </summary>
    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;

        public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    public class TextCommandCallingArgs
    {
        public object[] Values;

        public object this[int index] => Values[index];
    }

    public class CommandArgumentParser
    {
        public string Name;
        public bool IsMandatory;
        public object DefaultValue;
        // Returns null for a word it cannot parse.
        public Func<string, object> Parse;
    }

    public class CommandArgumentParsers
    {
        public CommandArgumentParser Word(string name) => new() { Name = name, IsMandatory = true, Parse = s => s };
        public CommandArgumentParser OptionalWord(string name) => new() { Name = name, Parse = s => s };
        public CommandArgumentParser Float(string name) => new() { Name = name, IsMandatory = true, Parse = ParseFloat };
        public CommandArgumentParser OptionalFloat(string name, float defaultValue = 0) => new() { Name = name, DefaultValue = defaultValue, Parse = ParseFloat };

        private static object ParseFloat(string word)
            => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : null;
    }

    public interface IChatCommandApi
    {
        ChatCommand Create(string name);
        CommandArgumentParsers Parsers { get; }
    }

    /// <summary>
    /// The game hands back commands through the IChatCommand interface; in this stub a single
    /// concrete class both builds the command tree and runs a typed line through it.
    /// </summary>
    public class ChatCommand
    {
        public string Name;
        public string Description;
        public ChatCommand Parent;
        public readonly List<string> Aliases = new();
        public readonly List<ChatCommand> SubCommands = new();
        public CommandArgumentParser[] Args = Array.Empty<CommandArgumentParser>();
        public OnCommandDelegate Handler;

        public ChatCommand WithDescription(string description) { Description = description; return this; }
        public ChatCommand WithAlias(params string[] aliases) { Aliases.AddRange(aliases); return this; }
        public ChatCommand WithArgs(params CommandArgumentParser[] args) { Args = args; return this; }
        public ChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        public ChatCommand EndSubCommand() => Parent;

        public ChatCommand BeginSubCommand(string name)
        {
            var sub = new ChatCommand { Name = name, Parent = this };
            SubCommands.Add(sub);
            return sub;
        }

        public TextCommandResult Execute(Queue<string> words)
        {
            if (words.Count > 0)
            {
                string word = words.Peek();
                ChatCommand sub = SubCommands.FirstOrDefault(s => s.Name == word || s.Aliases.Contains(word));
                if (sub != null)
                {
                    words.Dequeue();
                    return sub.Execute(words);
                }
            }
            if (Handler == null)
                return TextCommandResult.Error($"Unknown subcommand. Choose one of: {string.Join(", ", SubCommands.Select(s => s.Name))}");

            var values = new object[Args.Length];
            for (int i = 0; i < Args.Length; i++)
            {
                CommandArgumentParser arg = Args[i];
                if (words.Count == 0)
                {
                    if (arg.IsMandatory) return TextCommandResult.Error($"Missing argument: {arg.Name}");
                    values[i] = arg.DefaultValue;
                    continue;
                }
                string word = words.Dequeue();
                values[i] = arg.Parse(word);
                if (values[i] == null) return TextCommandResult.Error($"Bad value '{word}' for {arg.Name}");
            }
            return Handler(new TextCommandCallingArgs { Values = values });
        }
    }
}

// Stand-in for the game's console (assembly_valheim): Terminal command registry, typed lines, Console visibility, output to stdout.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    // Cheat commands run only while this is on (the game's "devcommands").
    public static bool m_cheat;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static readonly List<string> m_output = new List<string>();

    // The game's own switch for cheat commands.
    static Terminal() => new ConsoleCommand("devcommands", "Toggle cheat commands.", _ => AddString("Dev commands: " + (m_cheat = !m_cheat)));

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        public ConsoleOptionsFetcher OptionsFetcher;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            OptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    // Runs a typed line as the console does: the first word names the command. Returns false if nothing ran.
    public static bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line.Trim(), Console.instance);
        if (args.Args.Length == 0 || !commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) { AddString("Unknown command: " + line); return false; }
        if (command.IsCheat && !m_cheat) { AddString("Cheats are not enabled: " + command.Command); return false; }
        command.RunAction(args);
        return true;
    }

    public static void AddString(string text)
    {
        m_output.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

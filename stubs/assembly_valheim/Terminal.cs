// Stand-in for the game's console and chat: Terminal (commands, output lines), Console and Chat.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // A command registers itself when made, as the game's do (the flags are the game's; nothing here checks them).
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Every line printed here, oldest first.
    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) => m_chatBuffer.Add(text);

    // Runs a typed line (a leading '/' as in chat is allowed); the first word names the command.
    public void TryRunCommand(string text)
    {
        string line = text.Trim().TrimStart('/');
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0)
            return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(args);
        else
            AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance { get; set; }

    // Host side: whether the console window is open.
    public bool m_visible;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance { get; set; }

    // Host side: whether the chat input has the keyboard.
    public bool m_focused;

    public void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

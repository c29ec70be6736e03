/*
 * Registers a "signlink" console command and handles what is typed after it. Register searches
 * ConsoleCommand's constructors for a usable one, fills its arguments and calls it. Run then acts
 * on the word after the command name, using the shared SignLinkWindow.Instance. A missing window,
 * or one whose Broken is set, is reported in the console instead of being opened.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SignLink;

// The game's own console command "signlink", registered through reflection: ConsoleCommand's
// constructor has a different parameter list in different game builds, so the one it has here is
// found and filled (the name, the description, the handler, the option list; the rest default).
// When the game changes its constructor again the command does not exist and the log says so.
internal static class Commands
{
    public const string Name = "signlink";

    public static void Register()
    {
        try
        {
            ConstructorInfo signature = null;
            foreach (ConstructorInfo c in typeof(Terminal.ConsoleCommand).GetConstructors())
            {
                ParameterInfo[] p = c.GetParameters();
                // The first constructor, in the order reflection lists them, whose first three
                // parameters are (string, string, ConsoleEvent) is taken; anything after those
                // three is filled by the loop below.
                if (p.Length >= 3 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(string) && p[2].ParameterType == typeof(Terminal.ConsoleEvent)) { signature = c; break; }
            }
            if (signature == null) throw new MissingMethodException("Terminal.ConsoleCommand(string, string, ConsoleEvent, ...)");
            ParameterInfo[] ps = signature.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                if (i == 0) args[i] = Name;
                else if (i == 1) args[i] = "SignLink: opens its window; 'signlink version' tells the version, 'signlink close' closes it";
                else if (t == typeof(Terminal.ConsoleEvent)) args[i] = (Terminal.ConsoleEvent)Run;
                else if (t == typeof(Terminal.ConsoleOptionsFetcher)) args[i] = (Terminal.ConsoleOptionsFetcher)(() => new List<string> { "open", "version", "close", "help" });
                else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (t.IsValueType ? Activator.CreateInstance(t) : null);
            }
            // The new instance is not kept; the constructor call alone is relied on.
            signature.Invoke(args);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("the /" + Name + " command is unavailable (the game's console changed): " + ex.Message); }
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        Terminal console = args.Context;
        // args[0] is the command itself, so a bare "signlink" (Length 1) becomes "open", and
        // "signlink Close" becomes "close".
        string what = args.Length > 1 ? args[1].ToLowerInvariant() : "open";
        SignLink.UI.SignLinkWindow window = SignLink.UI.SignLinkWindow.Instance;
        switch (what)
        {
            case "version":
                // The menu key is named only when MenuKeyText is non-empty, so an unbound key
                // leaves just the command.
                console?.AddString("SignLink " + Plugin.Version + " is running. " + (PluginConfig.MenuKeyText().Length > 0 ? PluginConfig.MenuKeyText() + " or " : "") + "/" + Name + " opens its window.");
                if (window != null && window.Broken != null) console?.AddString("Its window failed to load: " + window.Broken);
                break;
            case "close":
                window?.Close();
                break;
            case "help":
                console?.AddString("/" + Name + ": open the SignLink window · /" + Name + " version: the version that runs · /" + Name + " close: close it");
                break;
            // This covers "open" and any unrecognised word alike, so "signlink foo" also tries to
            // open the window.
            default:
                if (window == null || window.Broken != null) { console?.AddString("SignLink " + Plugin.Version + ": its window failed to load (" + (window?.Broken ?? "no window") + "); BepInEx/LogOutput.log has the details."); break; }
                // Opening is deferred rather than done here, as the message below tells the
                // player.
                window.OpenSoon();
                console?.AddString("SignLink " + Plugin.Version + ": the window opens as soon as the chat or console closes.");
                break;
        }
    }
}

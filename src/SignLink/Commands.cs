/*
 * Registers the console command with the game's Terminal and routes each call by its first word. A
 * ConsoleCommand constructor is found by reflection and its arguments are filled in by position
 * and type, with Run as the callback. Run reads the shared SignLinkWindow instance on each call
 * and then reports the version, closes the window, prints help or asks the window to open. If
 * registration fails, only a warning is logged and the plugin carries on without the command.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SignLink.UI;
using Kit = CynoVex.Kit;
using Terminal = global::Terminal;

namespace SignLink
{
    // The /signlink console command: opens or closes the window, or tells the version.
    internal static class Commands
    {
        public const string Name = "signlink";

        // The command is built through whichever ConsoleCommand constructor starts with
        // (string, string, ConsoleEvent); the parameters after those take their defaults, and an
        // options fetcher, when there is one, offers the command's words.
        public static void Register()
        {
            try
            {
                ConstructorInfo ctor = null;
                // The first constructor that matches, in the order reflection returns them, is
                // used; later overloads are not considered.
                foreach (ConstructorInfo c in typeof(Terminal.ConsoleCommand).GetConstructors())
                {
                    var p = c.GetParameters();
                    if (p.Length >= 3 && p[0].ParameterType == typeof(string)
                        && p[1].ParameterType == typeof(string)
                        && p[2].ParameterType == typeof(Terminal.ConsoleEvent)) { ctor = c; break; }
                }
                if (ctor == null)
                    throw new MissingMethodException("Terminal.ConsoleCommand(string, string, ConsoleEvent, ...)");

                var parameters = ctor.GetParameters();
                object[] args = new object[parameters.Length];
                // Only positions 0 and 1 are set by index; later slots are matched by type, so a
                // constructor with extra leading parameters still gets Run and the word list. Any
                // other parameter without a default gets zero for value types (a bool gets false)
                // or null for reference types.
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    if (i == 0) args[i] = Name;
                    else if (i == 1) args[i] = Kit.Lang.T("SignLink: opens its window; 'signlink version' tells the version, 'signlink close' closes it");
                    else if (type == typeof(Terminal.ConsoleEvent)) args[i] = new Terminal.ConsoleEvent(Run);
                    else if (type == typeof(Terminal.ConsoleOptionsFetcher))
                        args[i] = new Terminal.ConsoleOptionsFetcher(
                            () => new List<string> { "open", "version", "close", "help" });
                    else args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                        : (type.IsValueType ? Activator.CreateInstance(type) : null);
                }
                // The new instance is not kept.
                ctor.Invoke(args);
            }
            catch (Exception e)
            {
                // Every exception lands here, including the MissingMethodException above.
                Plugin.Log.LogWarning("the /signlink command is unavailable (the game's console changed): " + e.Message);
            }
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args.Context;
            // args[0] is the command word itself, so "signlink" alone becomes "open" and "signlink
            // Version" becomes "version". Words that match no case also fall through to open.
            string what = args.Length > 1 ? args[1].ToLowerInvariant() : "open";
            SignLinkWindow window = SignLinkWindow.Instance;

            switch (what)
            {
                case "version":
                    // An empty key text selects the sentence that names only the slash command.
                    string key = PluginConfig.MenuKeyText();
                    term?.AddString((key.Length > 0
                        ? Kit.Lang.F("{0} {1} is running. {2} or /{3} opens its window.", Plugin.Name, Plugin.Version, key, Name)
                        : Kit.Lang.F("{0} {1} is running. /{2} opens its window.", Plugin.Name, Plugin.Version, Name))
                        + (window != null && window.Broken != null
                            ? " " + Kit.Lang.F("Its window failed to load: {0}", window.Broken) : ""));
                    return;

                case "close":
                    // With no window instance, close does nothing and prints nothing.
                    window?.Close();
                    return;

                case "help":
                    term?.AddString(Kit.Lang.F("/{0}: open the SignLink window · /{0} version: the version that runs · /{0} close: close it", Name));
                    return;

                default:
                    // Opening is refused when the window component is missing or its Broken text
                    // is set, and that text is named in the reply.
                    if (window == null || window.Broken != null)
                    {
                        term?.AddString(Kit.Lang.F("{0} {1}: its window failed to load ({2}); BepInEx/LogOutput.log has the details.",
                            Plugin.Name, Plugin.Version, window?.Broken ?? Kit.Lang.T("no window")));
                        return;
                    }
                    // The window opens later, after the chat or console closes, so this reply
                    // comes first.
                    window.OpenSoon();
                    term?.AddString(Kit.Lang.F("{0} {1}: the window opens as soon as the chat or console closes.", Plugin.Name, Plugin.Version));
                    return;
            }
        }
    }
}

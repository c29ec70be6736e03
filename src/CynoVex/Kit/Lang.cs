using System;
using System.Collections.Generic;

namespace CynoVex.Kit
{
  // The settings screens in the language a player picked: a table of the English strings with the chosen
  // language's words for them, looked up at draw time. A string nobody translated stays English, and with no
  // language added the screens draw their English as it is.
  //
  // A language is added through Add (name, text): one tab-separated pair per line, English first. The key
  // @language gives the language's own name.
  internal static class Lang
  {
    // The two choices a selection always has, whatever is installed.
    public const string GameDefault = "Game default";
    public const string English = "English";

    /// <summary>
    /// A null Setting or Game reads as null, which Resolve treats as Game default and an unknown
    /// game language.
    /// </summary>
    public static Func<string> Setting; // One of: GameDefault, English or an added language's key
    public static Func<string> Game;    // The game's own language, or null when it is not known

    static readonly SortedDictionary<string, Func<string>> sources
      = new SortedDictionary<string, Func<string>>(StringComparer.Ordinal);

    // The languages listed first in the choices, in this order; the rest follow in key order.
    public static string[] Order = { };

    // The key whose words are the language's own name.
    public const string NameKey = "@language";

    // The names read so far, by language key; adding a language again reads its name anew.
    static readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);

    public static void Add(string language, Func<string> text)
    {
      // Game default and English are reserved, so an added language can never take either choice.
      if (string.IsNullOrEmpty(language) || text == null || language == GameDefault || language == English)
      {
        return;
      }
      sources[language] = text;
      // Clearing these makes the choices rebuild and the table be read anew, even when the setting
      // is unchanged.
      choices = null;
      names.Remove(language); // Named the next time a screen offers it.
      tableFor = null;
    }
    // Filled when the choices are first asked for, rebuilt when a language is added after that.
    static string[] choices;

    // The selectable ones: the two choices and the added languages, those in Order first.
    public static string[] Choices
    {
      get
      {
        if (choices != null)
        {
          return choices;
        }
        var all = new List<string> { GameDefault, English };
        foreach (string name in Order)
        {
          if (sources.ContainsKey(name))
          {
            all.Add(name);
          }
        }
        foreach (string name in sources.Keys)
        {
          // Skips the languages Order already placed.
          if (!all.Contains(name))
          {
            all.Add(name);
          }
        }
        return choices = all.ToArray();
      }
    }

    // The name a choice is shown with: Game default translated, an added language under its own name from
    // its table, or its key where the table gives none.
    public static string Name(string choice)
    {
      if (choice == GameDefault)
      {
        return T(GameDefault);
      }
      if (choice == null || choice == English || !sources.ContainsKey(choice))
      {
        return choice;
      }
      string named;
      if (names.TryGetValue(choice, out named))
      {
        return named;
      }
      named = choice;
      try
      {
        // Reads and parses the whole source just for the name; the result is kept in names.
        if (Parse(sources[choice]()).TryGetValue(NameKey, out string own))
        {
          named = own;
        }
      }
      catch (Exception)
      {
        // A source that throws keeps its key as its name.
      }
      return names[choice] = named;
    }

    // The language in use, from the setting and the game's own language against the installed tables: Game
    // default follows the game's language, and where no installed language fits it is English.
    public static string Resolve(string setting, string game)
    {
      // An empty setting counts as Game default. An unknown game language, like an uninstalled
      // choice, gives English.
      string chosen = string.IsNullOrEmpty(setting) || setting == GameDefault ? game : setting;
      if (chosen == null || !sources.ContainsKey(chosen))
      {
        return English;
      }
      return chosen;
    }

    public static string Current
    {
      get { return Resolve(Setting?.Invoke(), Game?.Invoke()); }
    }

    // The parsed table of the language in use and the inputs that chose it, so a source is read and parsed
    // only when the language changes.
    static string lastSetting, lastGame, tableFor;
    static Dictionary<string, string> table;

    // The words for an English string, or the string itself where there are none.
    public static string T(string english)
    {
      // With no language added, no table is looked up.
      if (english == null || sources.Count == 0)
      {
        return english;
      }
      Dictionary<string, string> words = Table();
      string translated;
      return words != null && words.TryGetValue(english, out translated) ? translated : english;
    }

    // The words for an English string in a context, keyed context|english, or the English itself where the
    // language has none for that key.
    public static string C(string context, string english)
    {
      // C("list", ", ") looks up "list|, ".
      string keyed = context + "|" + english;
      string words = T(keyed);
      // T hands the keyed string back when there are no words, so the plain English is used then.
      return words != keyed ? words : english;
    }

    // The separator a list joins with, as the language translates it.
    public static string Comma { get { return C("list", ", "); } }

    // T then string.Format. A translated format that does not fit its arguments falls back to the English one.
    public static string F(string englishFormat, params object[] args)
    {
      string f = T(englishFormat);
      try
      {
        return string.Format(f, args);
      }
      catch (FormatException) when (!ReferenceEquals(f, englishFormat))
      {
        // Only a translation's own bad format: an English format that fails still throws.
        return string.Format(englishFormat, args);
      }
    }

    static Dictionary<string, string> Table()
    {
      string setting = Setting?.Invoke(), game = Game?.Invoke();
      // A cheap identity check. A new string with the same text goes on to Resolve, and the key is
      // then compared by value.
      if (ReferenceEquals(setting, lastSetting) && ReferenceEquals(game, lastGame) && tableFor != null)
      {
        return table;
      }
      lastSetting = setting;
      lastGame = game;
      string key = Resolve(setting, game);
      // A change that resolves to the same language keeps the parsed table.
      if (key == tableFor)
      {
        return table;
      }
      tableFor = key;
      // English has no source, so its table stays null and T returns the English.
      table = null;
      Func<string> read;
      if (sources.TryGetValue(key, out read))
      {
        try
        {
          table = Parse(read());
        }
        catch (Exception)
        {
          // A source that throws gives no words until the language in use changes.
          table = null;
        }
      }
      return table;
    }

    // The table as lines of English then its words, tab-separated, comments and malformed lines ignored,
    // later entries taking over earlier ones.
    public static Dictionary<string, string> Parse(string text)
    {
      var words = new Dictionary<string, string>(StringComparer.Ordinal);
      if (string.IsNullOrEmpty(text))
      {
        return words;
      }
      foreach (string raw in text.Split('\n'))
      {
        // Takes \r\n line ends as well as \n.
        string line = raw.TrimEnd('\r');
        if (line.Length == 0 || line[0] == '#')
        {
          continue;
        }
        int tab = line.IndexOf('\t');
        // A line without a tab, or with an empty English part, is skipped.
        if (tab <= 0)
        {
          continue;
        }
        string english = Unescape(line.Substring(0, tab));
        string translated = Unescape(line.Substring(tab + 1));
        // An empty translation is left out, so that string stays English.
        if (translated.Length > 0)
        {
          words[english] = translated;
        }
      }
      return words;
    }

    // \n, \t and \\ back to a line feed, a tab and a backslash; any other backslash stays as it is.
    static string Unescape(string s)
    {
      if (s.IndexOf('\\') < 0)
      {
        return s;
      }
      var sb = new System.Text.StringBuilder(s.Length);
      for (int i = 0; i < s.Length; i++)
      {
        char c = s[i];
        // A trailing backslash, or one before any other character, is kept as written.
        if (c == '\\' && i + 1 < s.Length && (s[i + 1] == 'n' || s[i + 1] == 't' || s[i + 1] == '\\'))
        {
          char n = s[++i];
          sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : '\\');
        }
        else
        {
          sb.Append(c);
        }
      }
      return sb.ToString();
    }
  }
}

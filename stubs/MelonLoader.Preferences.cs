// Stand-in for MelonLoader's preferences: a small store kept in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader;

public static class MelonPreferences
{
    public static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");
    internal static readonly List<MelonPreferences_Category> Categories = new();
    static Dictionary<string, Dictionary<string, string>> saved;

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
        if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier));
        return category;
    }

    /// <summary>
    /// Forgets what was read, as a new start of the game does; the file stays.
    /// </summary>
    internal static void Unload() { Categories.Clear(); saved = null; }

    internal static string Saved(string category, string key)
    {
        if (saved == null)
        {
            saved = new();
            Dictionary<string, string> current = null;
            foreach (var raw in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>())
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) saved[line[1..^1]] = current = new();
                else if (current != null && line.IndexOf('=') is var eq and > 0) current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        return saved.TryGetValue(category, out var entries) && entries.TryGetValue(key, out var value) ? value : null;
    }

    internal static void Save()
    {
        Directory.CreateDirectory("UserData");
        // Writes plain "key = value" lines with unquoted text under a "[category]" header, unlike
        // MelonLoader, which keeps this file in TOML.
        var lines = Categories.SelectMany(c => new[] { $"[{c.Identifier}]" }.Concat(c.Entries.Select(e => $"{e.Identifier} = {e.Text}")).Append(""));
        File.WriteAllLines(FilePath, lines);
        saved = null;
    }
}

public sealed class MelonPreferences_Category
{
    internal MelonPreferences_Category(string identifier) => Identifier = identifier;
    public string Identifier { get; }
    internal readonly List<MelonPreferences_Entry> Entries = new();

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
    {
        if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
        var entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
        var text = MelonPreferences.Saved(Identifier, identifier);
        if (text != null)
            try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        Entries.Add(entry);
        return entry;
    }

    public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
}

public abstract class MelonPreferences_Entry
{
    protected MelonPreferences_Entry(string identifier) => Identifier = identifier;
    public string Identifier { get; }
    internal abstract string Text { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;
    public T Value { get; set; }
    internal override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
}

// Stand-in for MelonLoader, the program that loads the mod into the game: the mod base, its log and its attribute.
using System;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

public abstract class MelonMod
{
    public MelonInfoAttribute Info { get; internal set; }
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        readonly string name;
        public Instance(string name) => this.name = name;
        /// <summary>
        /// Only writes to the console, without the timestamp and log file that MelonLoader's logger
        /// adds.
        /// </summary>
        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{name}] [WARNING] {text}");
    }
}

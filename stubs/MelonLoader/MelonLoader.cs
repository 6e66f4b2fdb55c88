// Stand-in for MelonLoader, the mod loader these machines lack: the mod base class, the log, the
// MelonInfo and MelonGame attributes the example host reads, and preferences kept in
// UserData/MelonPreferences.cfg as TOML through Tomlet. Only the members Hl2Hud and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;
        public MelonLogger.Instance LoggerInstance =>
            _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Warning(string txt) => Console.WriteLine("[WARNING] " + txt);

        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier;
        internal abstract TomlValue Serialized { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        // A float is written by its shortest text, 1.2 rather than 1.2000000476837158.
        internal override TomlValue Serialized => Value is float f
            ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
            : TomletMain.ValueFrom(Value);
    }

    public class MelonPreferences_Category
    {
        public readonly string Identifier;
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string id) { Identifier = id; }

        /// <summary>The value the file holds for this entry, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.Doc.TryGetValue(Identifier, out var t) && t is TomlTable table && table.TryGetValue(identifier, out var v))
                entry.Value = TomletMain.To<T>(v);
            Entries.Add(entry);
            return entry;
        }
    }

    public static class MelonPreferences
    {
        public static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        private static TomlDocument _doc;
        private static readonly List<MelonPreferences_Category> Categories = new();
        internal static TomlDocument Doc => _doc ??= File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();

        /// <summary>
        /// This always adds a new category, even when one with this identifier exists; MelonLoader
        /// returns the existing one.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }

        /// <summary>Writes every entry into the file, keeping what else it holds.</summary>
        public static void Save()
        {
            foreach (var c in Categories)
            {
                if (!(Doc.TryGetValue(c.Identifier, out var t) && t is TomlTable table))
                    Doc.PutValue(c.Identifier, table = new TomlTable());
                foreach (var e in c.Entries) table.PutValue(e.Identifier, e.Serialized, true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Doc.SerializedValue);
            Console.WriteLine("[MelonLoader] Preferences saved to " + FilePath);
        }
    }
}

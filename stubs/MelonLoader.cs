// Stand-in for MelonLoader: the mod base class and its logger, the attributes by which a loader
// finds a mod, preferences read from UserData/MelonPreferences.cfg, and the UserData folder.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;
        public MelonLogger.Instance LoggerInstance =>
            _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        // one line on the console each, with the mod's name
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Writes only to the console, with no time stamp. MelonLoader's logger also stamps the
            /// time and writes to its log file.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category(identifier);
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string _id;
        internal MelonPreferences_Category(string id) { _id = id; }

        // a value the user set under this category takes the default's place
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
        {
            // Only reads the file, so a missing file or key just leaves the default. MelonLoader
            // also saves created entries into MelonPreferences.cfg.
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            var file = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (!File.Exists(file)) return entry;
            string section = null;
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                if (section == _id && eq > 0 && line.Substring(0, eq).Trim() == identifier)
                    entry.Value = (T)Convert.ChangeType(line.Substring(eq + 1).Trim().Trim('"'), typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.GetFullPath("UserData");
    }
}

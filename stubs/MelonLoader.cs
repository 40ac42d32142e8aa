// Stand-in for MelonLoader (the real mod loader cannot be had here): the Melon base classes with their
// callbacks, the per-mod logger, in-memory preferences and the assembly attributes. Nothing is loaded,
// saved or patched; the host constructs mods and calls their callbacks itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace MelonLoader
{
    public class MelonLogger
    {
        internal static Action<string> Sink = Console.WriteLine;

        public class Instance
        {
            private readonly string name;

            public Instance(string name)
            {
                this.name = name;
            }

            public void Msg(string txt)
            {
                Write(null, txt);
            }

            public void Warning(string txt)
            {
                Write("[WARNING] ", txt);
            }

            public void Error(string txt)
            {
                Write("[ERROR] ", txt);
            }

            private void Write(string level, string txt)
            {
                string time = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                Sink?.Invoke("[" + time + "] [" + name + "] " + level + txt);
            }
        }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public MelonInfoAttribute Info { get; internal set; }

        protected MelonBase()
        {
            Type type = GetType();
            foreach (MelonInfoAttribute info in type.Assembly.GetCustomAttributes<MelonInfoAttribute>())
            {
                if (info.SystemType == type)
                {
                    Info = info;
                }
            }
            // Unlike MelonLoader, which fills in Info and the logger when it registers a loaded
            // mod, this stub sets both as soon as the class is constructed.
            LoggerInstance = new MelonLogger.Instance(Info != null ? Info.Name : type.Namespace ?? type.Name);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        /// <summary>
        /// display_name is ignored here, while MelonLoader keeps it as the category's shown name.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            MelonPreferences_Category category = GetCategory(identifier);
            if (category == null)
            {
                category = new MelonPreferences_Category(identifier);
                categories.Add(category);
            }
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            return categories.Find(c => c.Identifier == identifier);
        }

        internal static void Reset()
        {
            categories.Clear();
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// display_name, description, is_hidden and dont_save_default are ignored here, while
        /// MelonLoader keeps them on the entry and uses the last two when saving.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false, bool dont_save_default = false)
        {
            MelonPreferences_Entry existing = GetEntry(identifier);
            if (existing != null)
            {
                return existing as MelonPreferences_Entry<T>
                    ?? throw new InvalidOperationException("preference " + identifier + " already exists with type " + existing.ValueType.Name);
            }
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            Entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry GetEntry(string identifier)
        {
            return Entries.Find(e => e.Identifier == identifier);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        public abstract Type ValueType { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object BoxedDefaultValue { get; }

        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Setting Value raises no change event here, unlike MelonLoader's entries.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; }
        public override Type ValueType => typeof(T);
        public override object BoxedDefaultValue => DefaultValue;

        public override object BoxedValue
        {
            get => Value;
            set => Value = value is T t ? t : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        internal MelonPreferences_Entry(string identifier, T defaultValue)
            : base(identifier)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        /// <summary>
        /// version, author and downloadLink are dropped here, while MelonLoader exposes them on the
        /// attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so the attribute restricts nothing here, while MelonLoader
        /// loads the mod only in a matching game.
        /// </summary>
        public MelonGameAttribute(string developer = null, string name = null)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonAdditionalDependenciesAttribute : Attribute
    {
        public string[] AssemblyNames { get; }

        public MelonAdditionalDependenciesAttribute(params string[] assemblyNames)
        {
            AssemblyNames = assemblyNames;
        }
    }
}

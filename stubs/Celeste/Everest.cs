// Stand-in for Everest, the mod loader: it loads a mod by its everest.yaml, registers its module, settings, session and
// custom entities, raises the player's spawn event, writes the log and builds the mod options menu from the settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;

        public abstract Type SettingsType { get; }
        public abstract Type SessionType { get; }

        public abstract void Load();

        public abstract void Unload();

        // A bool setting becomes an OnOff; a [SettingSubMenu] class a submenu filled by its Create{Property}Entry methods.
        public void CreateModMenuSection(TextMenu menu, bool inGame)
        {
            // Only bool properties and classes marked [SettingSubMenu] get an entry here, and
            // other property types are skipped. Everest also builds entries for numbers, enums and
            // further types.
            foreach (PropertyInfo property in SettingsType.GetProperties())
            {
                object value = property.GetValue(_Settings);
                string label = property.GetCustomAttribute<SettingNameAttribute>() is SettingNameAttribute name
                    ? Dialog.Clean(name.Name) : Regex.Replace(property.Name, "(?<=[a-z])(?=[A-Z])", " ");
                if (value is bool on)
                {
                    TextMenu.OnOff item = new(label, on);
                    item.SubText = property.GetCustomAttribute<SettingSubTextAttribute>() is SettingSubTextAttribute subText ? Dialog.Clean(subText.Description) : null;
                    item.Change(changed => property.SetValue(_Settings, changed));
                    menu.Add(item);
                }
                else if (property.PropertyType.GetCustomAttribute<SettingSubMenuAttribute>() != null)
                {
                    TextMenuExt.SubMenu subMenu = new(label, false);
                    foreach (PropertyInfo entry in property.PropertyType.GetProperties())
                    {
                        property.PropertyType.GetMethod("Create" + entry.Name + "Entry")?.Invoke(value, new object[] { subMenu, inGame });
                    }
                    menu.Add(subMenu);
                }
            }
        }
    }

    public class EverestModuleSettings
    {
    }

    public class EverestModuleSession
    {
    }

    public class SettingNameAttribute(string name) : Attribute
    {
        public string Name = name;
    }

    public class SettingSubTextAttribute(string description) : Attribute
    {
        public string Description = description;
    }

    public class SettingSubMenuAttribute : Attribute
    {
    }

    public static class Logger
    {
        public static void Warn(string tag, string message) => Console.WriteLine($"[{tag}] warn: {message}");
    }

    public static class Everest
    {
        public static List<EverestModule> Modules = new();
        private static Dictionary<string, Type> customEntities = new();

        // Reads the mod's everest.yaml, loads the DLL it names and its English dialog, then registers the module found in the DLL.
        public static EverestModule LoadMod(string directory)
        {
            var metadata = new Deserializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(directory, "everest.yaml")))[0];
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(Path.Combine(directory, (string)metadata["DLL"])));
            Dialog.Load(Path.Combine(directory, "Dialog", "English.txt"));
            EverestModule module = (EverestModule)Activator.CreateInstance(assembly.GetTypes().First(type => type.IsSubclassOf(typeof(EverestModule))));
            Register(module);
            return module;
        }

        public static void Register(EverestModule module)
        {
            // Settings are always a fresh instance here. Everest loads them from the saved
            // settings file when one exists.
            module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            foreach (Type type in module.GetType().Assembly.GetTypes())
            {
                foreach (string id in type.GetCustomAttribute<Entities.CustomEntityAttribute>()?.IDs ?? new string[0])
                {
                    customEntities[id] = type;
                }
            }
            Modules.Add(module);
            module.Load();
        }

        public static void Unregister(EverestModule module)
        {
            module.Unload();
            Modules.Remove(module);
        }

        internal static void NewSessions()
        {
            foreach (EverestModule module in Modules)
            {
                module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            }
        }

        /// <summary>
        /// Only a constructor taking (EntityData, Vector2) is tried here. Everest also accepts
        /// other constructor forms and generator methods named in the attribute.
        /// </summary>
        internal static Entity CreateEntity(EntityData data, Microsoft.Xna.Framework.Vector2 offset) =>
            (Entity)Activator.CreateInstance(customEntities[data.Name], data, offset);

        public static class Events
        {
            public static class Player
            {
                public static event Action<Celeste.Player> OnSpawn;

                internal static void Spawn(Celeste.Player player) => OnSpawn?.Invoke(player);
            }
        }
    }
}

namespace Celeste.Mod.Entities
{
    public class CustomEntityAttribute(params string[] ids) : Attribute
    {
        public string[] IDs = ids;
    }
}

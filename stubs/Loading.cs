/*
 * Stands in for the game's start-up for a mod folder. It reads About/About.xml, the game's own core
 * defs and every Defs/ XML file, loads the mod assemblies from Assemblies/, binds every [DefOf]
 * field by def name and runs every [StaticConstructorOnStartup] static constructor. It also holds
 * the def database and the Scribe that saves and loads exposed values to a plain XML file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using Verse;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartup : Attribute
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static void Add(T def)
        {
            defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(def => def.defName == defName);

        public static T GetNamed(string defName)
        {
            return GetNamedSilentFail(defName) ?? throw new KeyNotFoundException($"No {typeof(T).Name} named {defName}");
        }
    }

    public static class GenTypes
    {
        /// <summary>
        /// The game's own assembly and the mod assemblies that start-up loaded.
        /// </summary>
        public static readonly List<Assembly> GameAssemblies = new List<Assembly> { typeof(GenTypes).Assembly };

        public static IEnumerable<Type> AllTypes => GameAssemblies.SelectMany(assembly => assembly.GetTypes());

        /// <summary>
        /// Finds a type by full name, or by its short name in any namespace, as XML names it.
        /// </summary>
        public static Type GetTypeInAnyAssembly(string name)
        {
            return AllTypes.FirstOrDefault(type => type.FullName == name)
                ?? AllTypes.FirstOrDefault(type => type.Name == name)
                ?? throw new TypeLoadException("Unknown type " + name);
        }
    }

    public sealed class ModMetaData
    {
        public string name;
        public string packageId;
    }

    public static class LoadedModManager
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        public static ModMetaData RunningMod { get; private set; }

        /// <summary>
        /// Loads the mod folder once per process, as the game does at start-up; a second call with
        /// the same folder returns the mod already loaded.
        /// </summary>
        public static ModMetaData LoadMod(string rootDir)
        {
            if (RunningMod != null)
            {
                return RunningMod;
            }

            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(rootDir, "About", "About.xml"));
            RunningMod = new ModMetaData
            {
                name = about.DocumentElement["name"].InnerText,
                packageId = about.DocumentElement["packageId"].InnerText,
            };

            List<Assembly> assemblies = Directory.GetFiles(Path.Combine(rootDir, "Assemblies"), "*.dll").Select(LoadAssembly).ToList();
            GenTypes.GameAssemblies.AddRange(assemblies);
            Assembly standIn = typeof(LoadedModManager).Assembly;
            foreach (string resource in standIn.GetManifestResourceNames())
            {
                XmlDocument core = new XmlDocument();
                core.Load(standIn.GetManifestResourceStream(resource));
                LoadDefs(core);
            }

            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                LoadDefs(doc);
            }

            crossRefs.ForEach(resolve => resolve());
            crossRefs.Clear();
            DefOfHelper.RebindAllDefOfs();
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }

            return RunningMod;
        }

        /// <summary>
        /// An assembly that the process already holds under the same name is used as it is, so the
        /// mod's types stay one set of types.
        /// </summary>
        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
        }

        private static void LoadDefs(XmlDocument doc)
        {
            foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type defType = GenTypes.GetTypeInAnyAssembly(element.Name);
                Def def = (Def)ReadObject(element, defType);
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new object[] { def });
            }
        }

        /// <summary>
        /// Fills an object's fields from child elements by name; a Class attribute picks a subclass.
        /// </summary>
        private static object ReadObject(XmlElement element, Type type)
        {
            string className = element.GetAttribute("Class");
            if (className.Length > 0)
            {
                type = GenTypes.GetTypeInAnyAssembly(className);
            }

            object obj = Activator.CreateInstance(type, true);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new InvalidDataException($"{type.Name} has no field {child.Name}");
                if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    string defName = child.InnerText;
                    crossRefs.Add(() => field.SetValue(obj, NamedDef(field.FieldType, defName)));
                }
                else
                {
                    field.SetValue(obj, ReadValue(child, field.FieldType));
                }
            }

            return obj;
        }

        private static object ReadValue(XmlElement element, Type type)
        {
            string text = element.InnerText.Trim();
            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(Type))
            {
                return GenTypes.GetTypeInAnyAssembly(text);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        int index = list.Add(null);
                        string defName = li.InnerText.Trim();
                        crossRefs.Add(() => list[index] = NamedDef(itemType, defName));
                    }
                    else
                    {
                        list.Add(ReadValue(li, itemType));
                    }
                }

                return list;
            }

            return ReadObject(element, type);
        }

        private static Def NamedDef(Type defType, string defName)
        {
            // A def is filed under the type its XML element names, so a field typed as a base
            // class also searches the databases of its subclasses.
            return (Def)GenTypes.AllTypes
                .Where(type => defType.IsAssignableFrom(type) && !type.IsGenericTypeDefinition)
                .Select(type => typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName }))
                .FirstOrDefault(def => def != null)
                ?? throw new KeyNotFoundException($"No {defType.Name} named {defName}");
        }
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs,
        PostLoadInit,
    }

    public enum LookMode
    {
        Undefined,
        Value,
        Reference,
    }

    public interface IExposable
    {
        void ExposeData();
    }

    /// <summary>
    /// Saves and loads exposed values as child elements of one XML file's root.
    /// </summary>
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement curParent;

        public static void SaveToFile(string path, IExposable exposable)
        {
            XmlDocument doc = new XmlDocument();
            curParent = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            Run(exposable, LoadSaveMode.Saving);
            doc.Save(path);
        }

        public static void LoadFromFile(string path, IExposable exposable)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            curParent = doc.DocumentElement;
            Run(exposable, LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit);
        }

        /// <summary>
        /// Calls ExposeData once for each pass mode. Saving takes one pass; loading takes three over
        /// the same file: values, then references, then the exposable's own set-up.
        /// </summary>
        private static void Run(IExposable exposable, params LoadSaveMode[] passModes)
        {
            try
            {
                foreach (LoadSaveMode passMode in passModes)
                {
                    mode = passMode;
                    exposable.ExposeData();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curParent = null;
            }
        }

        internal static XmlElement AddElement(XmlElement parent, string name, object value)
        {
            XmlElement element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            return element;
        }

        internal static T ReadValue<T>(XmlElement element) => (T)Convert.ChangeType(element.InnerText, typeof(T), CultureInfo.InvariantCulture);
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// A value equal to its default is not written, and a missing element loads as the default.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue))
            {
                Scribe.AddElement(Scribe.curParent, label, value);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.curParent[label];
                value = element == null ? defaultValue : Scribe.ReadValue<T>(element);
            }
        }
    }

    /// <summary>
    /// Saves lists and dictionaries as li elements. A reference is saved as the thing's ThingID
    /// and found again among the things spawned on the current game's maps.
    /// </summary>
    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.AddElement(Scribe.curParent, label, null);
                list.ForEach(item => Scribe.AddElement(element, "li", lookMode == LookMode.Reference ? ((Thing)(object)item)?.ThingID : item));
            }
            else if (Scribe.mode == (lookMode == LookMode.Reference ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars))
            {
                list = Scribe.curParent[label]?.ChildNodes.OfType<XmlElement>()
                    .Select(li => lookMode == LookMode.Reference ? (T)(object)FindThing(li.InnerText) : Scribe.ReadValue<T>(li))
                    .ToList();
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode = LookMode.Undefined, LookMode valueLookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.AddElement(Scribe.curParent, label, null);
                foreach (KeyValuePair<K, V> pair in dict)
                {
                    XmlElement li = Scribe.AddElement(element, "li", null);
                    Scribe.AddElement(li, "key", pair.Key);
                    Scribe.AddElement(li, "value", pair.Value);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                dict = Scribe.curParent[label]?.ChildNodes.OfType<XmlElement>()
                    .ToDictionary(li => Scribe.ReadValue<K>(li["key"]), li => Scribe.ReadValue<V>(li["value"]));
            }
        }

        private static Thing FindThing(string thingID)
        {
            return Current.Game.Maps.SelectMany(map => map.spawnedThings).FirstOrDefault(thing => thing.ThingID == thingID);
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        private static bool bindingNow;

        /// <summary>
        /// Fills each [DefOf] class's static def fields with the def whose defName is the field name.
        /// </summary>
        public static void RebindAllDefOfs()
        {
            bindingNow = true;
            try
            {
                foreach (Type type in GenTypes.AllTypes.Where(type => type.IsDefined(typeof(DefOf), false)))
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        MethodInfo getNamed = typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamed");
                        field.SetValue(null, getNamed.Invoke(null, new object[] { field.Name }));
                    }
                }
            }
            finally
            {
                bindingNow = false;
            }
        }

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bindingNow)
            {
                Console.Error.WriteLine($"Warning: {defOf.Name} was read before its defs were bound.");
            }
        }
    }
}

// Stand-in of the game's def database, XML def loader, keyed strings and startup (see README.md).
// It reads the game's own defs that the mod names (Data/*.xml) and the mod's Defs/ and Languages/ folders.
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

namespace Verse
{
	public class Def
	{
		public string defName;
		public string label;
		public string description;
		public List<DefModExtension> modExtensions;

		public string LabelCap => label.CapitalizeFirst();

		public T GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();

		public override string ToString() => defName;
	}

	public class DefModExtension
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class StaticConstructorOnStartup : Attribute
	{
	}

	public static class DefDatabase<T> where T : Def
	{
		public static IEnumerable<T> AllDefs => PlayDataLoader.defs.TryGetValue(typeof(T), out var d) ? d.Values.Cast<T>() : Enumerable.Empty<T>();

		public static T GetNamedSilentFail(string defName) => (T)PlayDataLoader.GetDef(typeof(T), defName);

		public static T GetNamed(string defName)
		{
			T def = GetNamedSilentFail(defName);
			if (def == null) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
			return def;
		}
	}

	/// <summary>Loads the game's data and one mod the way the game starts: defs, keyed strings, DefOf binding, startup classes.</summary>
	public static class PlayDataLoader
	{
		internal static readonly Dictionary<Type, Dictionary<string, Def>> defs = new Dictionary<Type, Dictionary<string, Def>>();
		internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
		public static List<Assembly> assemblies = new List<Assembly>();
		public static bool Loaded { get; private set; }

		internal static Def GetDef(Type type, string defName) =>
			defName != null && defs.TryGetValue(type, out var d) && d.TryGetValue(defName, out var def) ? def : null;

		public static string FindModRoot()
		{
			for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
				if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
			throw new DirectoryNotFoundException("No mod folder (About/About.xml) above " + AppContext.BaseDirectory);
		}

		public static void LoadAllPlayData(Assembly modAssembly, string modRoot = null)
		{
			if (Loaded) return;
			modRoot ??= FindModRoot();
			assemblies = new List<Assembly> { typeof(Def).Assembly, modAssembly };
			var docs = new List<XmlDocument>();
			Assembly stub = typeof(Def).Assembly;
			foreach (string res in stub.GetManifestResourceNames().Where(r => r.StartsWith("GameData.")))
				docs.Add(LoadXml(stub.GetManifestResourceStream(res)));
			foreach (string file in Directory.GetFiles(Path.Combine(modRoot, "Defs"), "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
				docs.Add(LoadXml(File.OpenRead(file)));
			var nodes = docs.SelectMany(d => d.DocumentElement.ChildNodes.OfType<XmlElement>()).ToList();
			var made = new List<(Def, XmlElement)>();
			foreach (XmlElement node in nodes)
			{
				Type type = FindType(node.Name) ?? throw new InvalidOperationException("Unknown def type " + node.Name);
				var def = (Def)Activator.CreateInstance(type);
				// There is no XML inheritance here: the Name, ParentName and Abstract attributes
				// are ignored. A def gets only the fields written in its own node, and a node with
				// no defName child throws here. The game merges parent nodes first and skips
				// abstract ones.
				def.defName = node["defName"].InnerText;
				if (!defs.TryGetValue(type, out var byName)) defs[type] = byName = new Dictionary<string, Def>();
				byName[def.defName] = def;
				made.Add((def, node));
			}
			foreach (var (def, node) in made) FillFields(def, node);
			string keyedDir = Path.Combine(modRoot, "Languages", "English", "Keyed");
			foreach (string file in Directory.GetFiles(keyedDir, "*.xml"))
				foreach (XmlElement e in LoadXml(File.OpenRead(file)).DocumentElement.ChildNodes.OfType<XmlElement>())
					keyed[e.Name] = e.InnerText;
			foreach (Type t in AllTypes().Where(t => t.IsDefined(typeof(DefOf))))
				foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
					f.SetValue(null, GetDef(f.FieldType, f.Name) ?? throw new InvalidOperationException("DefOf " + t.Name + "." + f.Name + " has no def"));
			Loaded = true;
			foreach (Type t in AllTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
				RuntimeHelpers.RunClassConstructor(t.TypeHandle);
		}

		private static XmlDocument LoadXml(Stream stream)
		{
			var doc = new XmlDocument();
			using (stream) doc.Load(stream);
			return doc;
		}

		public static IEnumerable<Type> AllTypes() => assemblies.SelectMany(a => a.GetTypes());

		internal static Type FindType(string name) =>
			AllTypes().FirstOrDefault(t => t.FullName == name) ?? AllTypes().FirstOrDefault(t => t.Name == name);

		private static void FillFields(object obj, XmlNode node)
		{
			foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
			{
				FieldInfo field = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				// The game reads fields (graphics, moods, categories) that the stand-in has no use for; the mod's own types must match.
				if (field == null && obj.GetType().Assembly == typeof(Def).Assembly) continue;
				if (field == null) throw new InvalidOperationException(obj.GetType().Name + " has no field " + child.Name);
				field.SetValue(obj, ParseValue(field.FieldType, child));
			}
		}

		/// <summary>Reads one XML node into a value of the given type; shared by the def loader and Scribe.</summary>
		internal static object ParseValue(Type type, XmlNode node)
		{
			string text = node.InnerText.Trim();
			if (type == typeof(string)) return node.InnerText;
			if (type.IsEnum) return Enum.Parse(type, text);
			if (type == typeof(Type)) return FindType(text) ?? throw new InvalidOperationException("Unknown type " + text);
			if (typeof(Def).IsAssignableFrom(type)) return GetDef(type, text) ?? throw new InvalidOperationException("No " + type.Name + " named " + text);
			MethodInfo fromString = type.GetMethod("FromString", BindingFlags.Public | BindingFlags.Static);
			if (fromString != null) return fromString.Invoke(null, new object[] { text });
			if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>()) list.Add(ParseValue(type.GetGenericArguments()[0], li));
				return list;
			}
			string cls = (node as XmlElement)?.GetAttribute("Class");
			object obj = Activator.CreateInstance(string.IsNullOrEmpty(cls) ? type : FindType(cls));
			FillFields(obj, node);
			return obj;
		}
	}

	public struct NamedArgument
	{
		public object arg;
		public NamedArgument(object arg) { this.arg = arg; }
		public static implicit operator NamedArgument(string s) => new NamedArgument(s);
		public static implicit operator NamedArgument(int i) => new NamedArgument(i);
	}

	public struct TaggedString
	{
		private readonly string text;
		public TaggedString(string text) { this.text = text; }
		public static implicit operator string(TaggedString s) => s.text;
		public override string ToString() => text;
	}

	public static class Translator
	{
		/// <summary>Looks the key up in the loaded keyed strings and fills {0}, {1}... with the arguments; a missing key comes back as itself.</summary>
		public static TaggedString Translate(this string key, params NamedArgument[] args)
		{
			if (!PlayDataLoader.keyed.TryGetValue(key, out string text))
			{
				Log.Warning("Translation key missing: " + key);
				return new TaggedString(key);
			}
			// Only numbered placeholders are replaced, each with its argument's plain text. The
			// game's named placeholders and grammar resolution are not supported.
			for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", Convert.ToString(args[i].arg, CultureInfo.InvariantCulture));
			return new TaggedString(text);
		}

		public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
	}
}

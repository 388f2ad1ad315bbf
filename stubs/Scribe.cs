// Stand-in of the game's save system (see README.md): writes the game to an XML file and reads it back
// in three passes (values, cross-references, post-load), so each ExposeData round-trips for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
	public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
	public enum LookMode { Undefined, Value, Deep, Reference, Def }

	public static class Scribe
	{
		public static LoadSaveMode mode = LoadSaveMode.Inactive;
		internal static XmlElement cur;
		private static List<(IExposable obj, XmlElement node)> loaded;
		private static Dictionary<string, ILoadReferenceable> refs;

		public static void SaveState(string path, string rootName, IExposable root)
		{
			var doc = new XmlDocument();
			cur = (XmlElement)doc.AppendChild(doc.CreateElement(rootName));
			mode = LoadSaveMode.Saving;
			try { root.ExposeData(); } finally { mode = LoadSaveMode.Inactive; }
			doc.Save(path);
		}

		public static void LoadState(string path, IExposable root)
		{
			var doc = new XmlDocument();
			doc.Load(path);
			loaded = new List<(IExposable, XmlElement)> { (root, doc.DocumentElement) };
			refs = new Dictionary<string, ILoadReferenceable>();
			try
			{
				mode = LoadSaveMode.LoadingVars;
				cur = doc.DocumentElement;
				root.ExposeData();
				foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
				{
					mode = pass;
					foreach (var (obj, node) in loaded.ToList())
					{
						cur = node;
						obj.ExposeData();
					}
				}
			}
			finally { mode = LoadSaveMode.Inactive; }
		}

		internal static XmlElement Write(string label, string text = null)
		{
			XmlElement e = cur.OwnerDocument.CreateElement(label);
			if (text != null) e.InnerText = text;
			return (XmlElement)cur.AppendChild(e);
		}

		internal static void SaveDeep(XmlElement node, IExposable obj, Type declared)
		{
			if (obj.GetType() != declared) node.SetAttribute("Class", obj.GetType().FullName);
			XmlElement parent = cur;
			cur = node;
			obj.ExposeData();
			cur = parent;
		}

		internal static object LoadDeep(XmlElement node, Type declared, object[] ctorArgs)
		{
			string cls = node.GetAttribute("Class");
			Type type = string.IsNullOrEmpty(cls) ? declared : PlayDataLoader.FindType(cls);
			var obj = (IExposable)Activator.CreateInstance(type, ctorArgs.Length == 0 ? null : ctorArgs);
			loaded.Add((obj, node));
			XmlElement parent = cur;
			cur = node;
			obj.ExposeData();
			cur = parent;
			if (obj is ILoadReferenceable r) refs[r.GetUniqueLoadID()] = r;
			return obj;
		}

		internal static string Text(object value) => value is Def d ? d.defName : Convert.ToString(value, CultureInfo.InvariantCulture);

		/// <summary>
		/// An id that was never registered throws KeyNotFoundException in the stub. The game logs
		/// an error and resolves it to null.
		/// </summary>
		internal static object Resolve(string id) => id == null ? null : refs[id];
	}

	public static class Scribe_Values
	{
		public static void Look<T>(ref T value, string label, T defaultValue = default)
		{
			// This write is made even when the value equals the default. The game skips saving a
			// value equal to defaultValue unless forced.
			if (Scribe.mode == LoadSaveMode.Saving) Scribe.Write(label, Scribe.Text(value));
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
				value = Scribe.cur[label] is XmlElement e ? (T)PlayDataLoader.ParseValue(typeof(T), e) : defaultValue;
		}
	}

	public static class Scribe_Defs
	{
		public static void Look<T>(ref T value, string label) where T : Def
		{
			if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.Write(label, value.defName);
			else if (Scribe.mode == LoadSaveMode.LoadingVars) value = (T)PlayDataLoader.GetDef(typeof(T), Scribe.cur[label]?.InnerText);
		}
	}

	public static class Scribe_References
	{
		public static void Look<T>(ref T value, string label) where T : ILoadReferenceable
		{
			if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.Write(label, value.GetUniqueLoadID());
			else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs) value = (T)Scribe.Resolve(Scribe.cur[label]?.InnerText);
		}
	}

	public static class Scribe_Deep
	{
		public static void Look<T>(ref T value, string label, params object[] ctorArgs) where T : IExposable
		{
			if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.SaveDeep(Scribe.Write(label), value, typeof(T));
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
				value = Scribe.cur[label] is XmlElement e ? (T)Scribe.LoadDeep(e, typeof(T), ctorArgs) : default;
		}
	}

	public static class Scribe_Collections
	{
		public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs)
		{
			if (Scribe.mode == LoadSaveMode.Saving)
			{
				if (list == null) return;
				XmlElement node = Scribe.Write(label);
				foreach (T item in list)
				{
					XmlElement li = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement("li"));
					if (lookMode == LookMode.Deep)
					{
						XmlElement parent = Scribe.cur;
						Scribe.cur = node;
						Scribe.SaveDeep(li, (IExposable)item, typeof(T));
						Scribe.cur = parent;
					}
					else li.InnerText = lookMode == LookMode.Reference ? ((ILoadReferenceable)item).GetUniqueLoadID() : Scribe.Text(item);
				}
				return;
			}
			var lis = (Scribe.cur[label] as XmlElement)?.ChildNodes.OfType<XmlElement>().ToList();
			if (Scribe.mode == LoadSaveMode.LoadingVars && lookMode != LookMode.Reference)
				list = lis?.Select(li => lookMode == LookMode.Deep ? (T)Scribe.LoadDeep(li, typeof(T), ctorArgs) : (T)PlayDataLoader.ParseValue(typeof(T), li)).ToList();
			else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && lookMode == LookMode.Reference)
				list = lis?.Select(li => (T)Scribe.Resolve(li.InnerText)).ToList();
		}
	}
}

// Stand-in of the game's Verse types that the mod calls (see README.md): things, pawns, hediffs, maps and ticks,
// computed plainly on one grid with no rendering, AI, pathing or world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
	public enum Gender { None, Male, Female }
	public enum DestroyMode { Vanish, KillFinalize }
	public enum ThingPlaceMode { Direct, Near }
	public enum Danger { None, Some, Deadly }
	public enum MenuOptionPriority { Default, InitiateSocial }
	public enum DevelopmentalStage { None, Newborn, Baby, Child, Adult }

	public struct IntVec3
	{
		public int x, y, z;
		public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
		public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
		public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
		public override bool Equals(object o) => o is IntVec3 v && v == this;
		public override int GetHashCode() => HashCode.Combine(x, y, z);
		public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
		public static IntVec3 FromString(string s)
		{
			int[] p = s.Trim('(', ')').Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
			return new IntVec3(p[0], p[1], p[2]);
		}
		public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
	}

	public static class IntVec3Utility
	{
		public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
	}

	public static class Rand
	{
		private static Random random = new Random();
		public static int Seed { set { random = new Random(value); } }
		public static float Value => (float)random.NextDouble();
		public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
		public static int Range(int min, int maxExclusive) => random.Next(min, maxExclusive);
	}

	public static class GenCollection
	{
		public static T RandomElement<T>(this IList<T> list) => list[Rand.Range(0, list.Count)];
	}

	public static class Log
	{
		public static void Message(string text) => Console.WriteLine(text);
		public static void Warning(string text) => Console.WriteLine("Warning: " + text);
		public static void Error(string text) => Console.WriteLine("Error: " + text);
	}

	public interface IExposable
	{
		void ExposeData();
	}

	public interface ILoadReferenceable
	{
		string GetUniqueLoadID();
	}

	public class Thing : IExposable, ILoadReferenceable
	{
		private static int nextID = 1;
		public ThingDef def;
		public int thingIDNumber = nextID++;
		public int stackCount = 1;
		public IntVec3 Position;
		internal Map mapInt;
		internal ThingOwner holdingOwner;
		private bool destroyed;

		public Map Map => mapInt;
		public bool Spawned => mapInt != null;
		public bool Destroyed => destroyed;
		public virtual string LabelNoCount => def.label;
		public string Label => stackCount > 1 ? LabelNoCount + " x" + stackCount : LabelNoCount;
		public virtual string LabelShort => LabelNoCount;
		public string LabelCap => Label.CapitalizeFirst();
		public override string ToString() => LabelShort;
		public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

		public virtual void Tick()
		{
		}

		public Thing SplitOff(int count)
		{
			if (count >= stackCount)
			{
				if (Spawned) DeSpawn();
				holdingOwner?.Remove(this);
				return this;
			}
			stackCount -= count;
			Thing piece = ThingMaker.MakeThing(def);
			piece.stackCount = count;
			return piece;
		}

		public void DeSpawn()
		{
			mapInt.things.Remove(this);
			mapInt = null;
		}

		public void Destroy(DestroyMode mode = DestroyMode.Vanish)
		{
			// mode is ignored and nothing is left behind. Calling this again on a destroyed thing
			// runs through without complaint, whereas the game logs an error for that.
			destroyed = true;
			if (Spawned) DeSpawn();
			holdingOwner?.Remove(this);
		}

		public virtual void ExposeData()
		{
			Scribe_Defs.Look(ref def, "def");
			Scribe_Values.Look(ref thingIDNumber, "id");
			Scribe_Values.Look(ref stackCount, "stackCount", 1);
			Scribe_Values.Look(ref Position, "pos");
			if (Scribe.mode == LoadSaveMode.LoadingVars) nextID = Math.Max(nextID, thingIDNumber + 1);
		}
	}

	public class ThingWithComps : Thing
	{
	}

	public class Building : ThingWithComps
	{
	}

	public class ThingOwner
	{
		private readonly List<Thing> things = new List<Thing>();
		public IEnumerable<Thing> Things => things;

		public void TryAdd(Thing t)
		{
			// This always appends, without merging into an existing stack of the same def and
			// without any chance to refuse, both of which the game's owner can do.
			things.Add(t);
			t.holdingOwner = this;
		}

		public bool Remove(Thing t)
		{
			t.holdingOwner = null;
			return things.Remove(t);
		}
	}

	public static class ThingMaker
	{
		public static Thing MakeThing(ThingDef def)
		{
			var thing = (Thing)Activator.CreateInstance(def.thingClass);
			thing.def = def;
			return thing;
		}
	}

	public static class GenSpawn
	{
		public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
		{
			thing.Position = loc;
			thing.mapInt = map;
			map.things.Add(thing);
			return thing;
		}
	}

	public static class GenPlace
	{
		public static bool TryPlaceThing(Thing thing, IntVec3 loc, Map map, ThingPlaceMode mode)
		{
			// Both modes spawn the thing on loc itself and report success. In the game, Near looks
			// for a nearby cell that fits, merges stacks where it can, and can fail.
			GenSpawn.Spawn(thing, loc, map);
			return true;
		}
	}

	public static class Gen
	{
		/// <summary>
		/// The raw ID is added where the game hashes it first, so the chosen ticks differ but the
		/// rate holds. For example, ID 7 with interval 60 fires when TicksGame is 53, 113, 173 and
		/// so on.
		/// </summary>
		public static bool IsHashIntervalTick(this Thing t, int interval) => (Find.TickManager.TicksGame + t.thingIDNumber) % interval == 0;
	}

	public class ThingDef : Def
	{
		public Type thingClass = typeof(ThingWithComps);
		public RaceProperties race;
		public int sleepingSlotsCount = 1;
	}

	public class RaceProperties
	{
		public bool humanlike;
		public bool isMechanoid;
		public BodyDef body;
		public bool Humanlike => humanlike;
		public bool IsMechanoid => isMechanoid;
	}

	public class BodyPartDef : Def
	{
	}

	public class BodyDef : Def
	{
		public List<BodyPartDef> parts = new List<BodyPartDef>();
		private List<BodyPartRecord> allParts;
		public List<BodyPartRecord> AllParts => allParts ??= parts.Select(p => new BodyPartRecord { def = p, body = this }).ToList();
		public BodyPartRecord corePart => AllParts[0];
	}

	public class BodyPartRecord
	{
		public BodyPartDef def;
		public BodyDef body;
	}

	public class HediffDef : Def
	{
		public Type hediffClass = typeof(HediffWithComps);
		public float initialSeverity = 1f;
	}

	public class Hediff : IExposable
	{
		public HediffDef def;
		public Pawn pawn;
		public int ageTicks;
		private float severity;
		private BodyPartRecord part;

		public BodyPartRecord Part { get => part; set => part = value; }
		public virtual float Severity { get => severity; set => severity = value; }
		public virtual string LabelInBrackets => null;
		public string Label => string.IsNullOrEmpty(LabelInBrackets) ? def.label : def.label + " (" + LabelInBrackets + ")";
		public string LabelCap => Label.CapitalizeFirst();
		public virtual string Description => def.description;
		public virtual string TipStringExtra => "";

		public virtual void Tick()
		{
			ageTicks++;
		}

		public virtual void PostTick()
		{
		}

		public virtual void ExposeData()
		{
			Scribe_Defs.Look(ref def, "def");
			Scribe_Values.Look(ref ageTicks, "ageTicks");
			Scribe_Values.Look(ref severity, "severity");
			BodyPartDef partDef = part?.def;
			Scribe_Defs.Look(ref partDef, "part");
			if (Scribe.mode == LoadSaveMode.PostLoadInit && partDef != null)
				part = pawn.RaceProps.body.AllParts.FirstOrDefault(p => p.def == partDef);
		}
	}

	public class HediffWithComps : Hediff
	{
	}

	public static class HediffMaker
	{
		public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
		{
			var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
			hediff.def = def;
			hediff.pawn = pawn;
			hediff.Part = partRecord;
			hediff.Severity = def.initialSeverity;
			return hediff;
		}
	}

	public class HediffSet
	{
		public Pawn pawn;
		public List<Hediff> hediffs = new List<Hediff>();
		public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
		public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
	}

	public class Pawn_HealthTracker : IExposable
	{
		public HediffSet hediffSet;
		public bool Dead;

		public Pawn_HealthTracker(Pawn pawn)
		{
			hediffSet = new HediffSet { pawn = pawn };
		}

		public void AddHediff(Hediff hediff, BodyPartRecord part = null, object dinfo = null)
		{
			// Every call adds a separate entry, even for a def the pawn already has, and no
			// post-add hook runs. The game merges a new hediff into a matching one where it can.
			if (part != null) hediff.Part = part;
			hediff.pawn = hediffSet.pawn;
			hediffSet.hediffs.Add(hediff);
		}

		public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

		public void HealthTick()
		{
			// Hediffs leave only through RemoveHediff here. During its health tick the game also
			// drops those flagged for removal, such as ones whose severity has fallen to zero.
			foreach (Hediff h in hediffSet.hediffs.ToList())
			{
				if (!hediffSet.hediffs.Contains(h)) continue;
				h.Tick();
				h.PostTick();
			}
		}

		public void ExposeData()
		{
			Scribe_Values.Look(ref Dead, "dead");
			if (Scribe.mode == LoadSaveMode.LoadingVars) hediffSet.hediffs = null;
			Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
			if (Scribe.mode == LoadSaveMode.LoadingVars) hediffSet.hediffs.ForEach(h => h.pawn = hediffSet.pawn);
		}
	}

	public abstract class Name : IExposable
	{
		public abstract string ToStringShort { get; }
		public abstract void ExposeData();
	}

	public class NameTriple : Name
	{
		private string first, nick, last;
		public NameTriple() { }
		public NameTriple(string first, string nick, string last) { this.first = first; this.nick = nick; this.last = last; }
		public string First => first;
		public string Last => last;
		public override string ToStringShort => nick ?? first;
		public override string ToString() => first + " '" + nick + "' " + last;

		public override void ExposeData()
		{
			Scribe_Values.Look(ref first, "first");
			Scribe_Values.Look(ref nick, "nick");
			Scribe_Values.Look(ref last, "last");
		}
	}

	public class Pawn : ThingWithComps
	{
		public PawnKindDef kindDef;
		public Gender gender;
		public Name Name;
		public Faction factionInt;
		public DevelopmentalStage developmentalStage = DevelopmentalStage.Adult;
		public bool Drafted;
		public Pawn_HealthTracker health;
		public Pawn_RelationsTracker relations;
		public Pawn_SkillTracker skills;
		public Pawn_StoryTracker story;
		public Pawn_NeedsTracker needs;
		public Pawn_GeneTracker genes;
		public Pawn_JobTracker jobs;
		public Pawn_CarryTracker carryTracker;
		public Pawn_PathFollower pather;
		public Pawn_RotationTracker rotationTracker;

		public Pawn()
		{
			jobs = new Pawn_JobTracker(this);
			carryTracker = new Pawn_CarryTracker(this);
			pather = new Pawn_PathFollower(this);
			rotationTracker = new Pawn_RotationTracker();
		}

		public Faction Faction => factionInt;
		public RaceProperties RaceProps => def.race;
		public bool IsColonist => Faction == Faction.OfPlayer && RaceProps.Humanlike;
		public bool Dead => health.Dead;
		public Job CurJob => jobs.curJob;
		public JobDef CurJobDef => CurJob?.def;
		public Vector3 DrawPos => Position.ToVector3Shifted();
		public override string LabelShort => Name?.ToStringShort ?? def.label;

		public override void Tick()
		{
			jobs.JobTrackerTick();
			health.HealthTick();
		}

		public override void ExposeData()
		{
			base.ExposeData();
			Scribe_Defs.Look(ref kindDef, "kindDef");
			Scribe_Values.Look(ref gender, "gender");
			Scribe_Deep.Look(ref Name, "name");
			bool ofPlayer = Faction == Faction.OfPlayer;
			Scribe_Values.Look(ref ofPlayer, "ofPlayer");
			if (Scribe.mode == LoadSaveMode.LoadingVars && ofPlayer) factionInt = Faction.OfPlayer;
			Scribe_Values.Look(ref developmentalStage, "developmentalStage", DevelopmentalStage.Adult);
			Scribe_Values.Look(ref Drafted, "drafted");
			Scribe_Deep.Look(ref health, "health", this);
			Scribe_Deep.Look(ref relations, "relations");
			if (Scribe.mode == LoadSaveMode.PostLoadInit) PawnComponentsUtility.CreateInitialComponents(this);
		}
	}

	public abstract class MapComponent : IExposable
	{
		public Map map;
		public MapComponent(Map map) { this.map = map; }
		public virtual void MapComponentTick() { }
		public virtual void ExposeData() { }
	}

	public class MapPawns
	{
		private readonly Map map;
		public MapPawns(Map map) { this.map = map; }
		public IEnumerable<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>();
		public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsColonist).ToList();
	}

	/// <summary>One map of the stand-in: its things on a grid, its components (each MapComponent subclass found, as the game makes them) and reservations.</summary>
	public class Map : IExposable
	{
		public List<Thing> things = new List<Thing>();
		public List<MapComponent> components;
		public MapPawns mapPawns;
		public ReservationManager reservationManager = new ReservationManager();

		public Map()
		{
			mapPawns = new MapPawns(this);
			components = PlayDataLoader.AllTypes().Where(t => typeof(MapComponent).IsAssignableFrom(t) && !t.IsAbstract)
				.Select(t => (MapComponent)Activator.CreateInstance(t, this)).ToList();
		}

		public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

		public void MapTick()
		{
			// Every thing on the map ticks every tick. The game ticks only things set to tick, and
			// some of those only at rare or long intervals.
			foreach (Thing t in things.ToList())
				if (t.Map == this) t.Tick();
			foreach (MapComponent c in components) c.MapComponentTick();
		}

		public void ExposeData()
		{
			Scribe_Collections.Look(ref things, "things", LookMode.Deep);
			Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
			if (Scribe.mode == LoadSaveMode.LoadingVars) things.ForEach(t => t.mapInt = this);
		}
	}

	public static class MapGenerator
	{
		public static Map GenerateMap()
		{
			var map = new Map();
			Current.Game.Maps.Add(map);
			return map;
		}
	}

	public class TickManager : IExposable
	{
		private int ticksGame;
		public int TicksGame => ticksGame;

		public void DoSingleTick()
		{
			foreach (Map map in Find.Maps) map.MapTick();
			ticksGame++;
		}

		public void ExposeData() => Scribe_Values.Look(ref ticksGame, "ticksGame");
	}

	/// <summary>The running game: its maps and tick counter, saved and loaded whole by GameDataSaveLoader.</summary>
	public class Game : IExposable
	{
		public List<Map> Maps = new List<Map>();
		public TickManager tickManager = new TickManager();

		public void ExposeData()
		{
			Scribe_Deep.Look(ref tickManager, "tickManager");
			Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
		}
	}

	public static class Current
	{
		public static Game Game = new Game();
	}

	public static class Find
	{
		public static List<Map> Maps => Current.Game.Maps;
		public static TickManager TickManager => Current.Game.tickManager;
		public static Targeter Targeter { get; } = new Targeter();
	}

	public static class GameDataSaveLoader
	{
		public static void SaveGame(string path) => Scribe.SaveState(path, "savegame", Current.Game);

		public static void LoadGame(string path)
		{
			Current.Game = new Game();
			Scribe.LoadState(path, Current.Game);
		}
	}

	public class MessageTypeDef : Def
	{
	}

	public static class Messages
	{
		public static readonly List<string> history = new List<string>();

		public static void Message(string text, object lookTargets, MessageTypeDef def, bool historical = true)
		{
			history.Add(text);
			Console.WriteLine("[" + def.defName + "] " + text);
		}
	}

	public class FleckDef : Def
	{
	}

	public static class FleckMaker
	{
		/// <summary>
		/// This draws nothing, where the game throws the icon fleck over the cell.
		/// </summary>
		public static void ThrowMetaIcon(IntVec3 cell, Map map, FleckDef fleckDef)
		{
		}
	}

	public class EffecterDef : Def
	{
	}

	public struct TargetInfo
	{
		private readonly Thing thing;
		private readonly IntVec3 cell;
		private readonly Map map;
		public TargetInfo(Thing thing) { this.thing = thing; cell = thing.Position; map = thing.Map; }
		public TargetInfo(IntVec3 cell, Map map) { thing = null; this.cell = cell; this.map = map; }
		public Thing Thing => thing;
		public bool HasThing => thing != null;
		public IntVec3 Cell => cell;
		public Map Map => map;
	}

	public struct LocalTargetInfo
	{
		private readonly Thing thing;
		private readonly IntVec3 cell;
		public LocalTargetInfo(Thing thing) { this.thing = thing; cell = default; }
		public LocalTargetInfo(IntVec3 cell) { thing = null; this.cell = cell; }
		public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
		public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
		public Thing Thing => thing;
		public Pawn Pawn => thing as Pawn;
		public bool HasThing => thing != null;
		public IntVec3 Cell => thing?.Position ?? cell;
	}

	public class FloatMenuOption
	{
		public string Label;
		public Action action;
		public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default, object mouseoverGuiAction = null, Thing revalidateClickTarget = null)
		{
			Label = label;
			this.action = action;
		}
		public bool Disabled => action == null;
		public void Chosen() => action?.Invoke();
	}
}

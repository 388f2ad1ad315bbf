// Stand-in of the game's RimWorld types that the mod calls (see README.md): DefOfs, pawn trackers, pawn
// generation, mechanitor links, the social tab, float menus and targeting, computed plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld.Planet
{
	public struct PlanetTile
	{
		public int tileId;
	}
}

namespace RimWorld
{
	public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }

	[AttributeUsage(AttributeTargets.Class)]
	public class DefOf : Attribute
	{
	}

	public static class DefOfHelper
	{
		/// <summary>The stand-in binds every [DefOf] class after loading the defs; nothing more is needed here.</summary>
		public static void EnsureInitializedInCtor(Type defOf)
		{
		}
	}

	public class SkillDef : Def { }
	public class StatDef : Def { public float defaultBaseValue = 1f; }
	public class TraitDef : Def { }
	public class BackstoryDef : Def { }
	public class ThoughtDef : Def { }
	public class GeneDef : Def { }
	public class XenotypeDef : Def { }
	public class XenotypeIconDef : Def { }
	public class PawnRelationDef : Def { }
	public class PawnKindDef : Def { public ThingDef race; }

	[DefOf] public static class SkillDefOf { public static SkillDef Intellectual; }
	[DefOf] public static class StatDefOf { public static StatDef WorkSpeedGlobal; }
	[DefOf] public static class BodyPartDefOf { public static BodyPartDef Torso; }
	[DefOf] public static class EffecterDefOf { public static EffecterDef MechRepairing; }
	[DefOf] public static class SoundDefOf { public static SoundDef RepairMech_Touch; }
	[DefOf] public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent, NeutralEvent, RejectInput; }
	[DefOf] public static class XenotypeDefOf { public static XenotypeDef Baseliner; }
	[DefOf] public static class PawnKindDefOf { public static PawnKindDef Colonist; }
	[DefOf] public static class PawnRelationDefOf { public static PawnRelationDef Parent; }
	[DefOf] public static class JobDefOf { public static JobDef Goto, Wait_MaintainPosture, SelfShutdown; }

	public static class StatExtension
	{
		/// <summary>
		/// The stub returns the stat's default base value for every thing. The game works the value
		/// out from the thing's own stats and modifiers.
		/// </summary>
		public static float GetStatValue(this Thing thing, StatDef stat) => stat.defaultBaseValue;
	}

	public class Faction
	{
		public static readonly Faction OfPlayer = new Faction();
	}

	public class SkillRecord
	{
		public SkillDef def;
		public int levelInt;
		public float xpSinceLastLevel;
		public int Level => levelInt;

		/// <summary>Each level takes 1000 xp more than the one before; 20 is the top.</summary>
		public void Learn(float xp)
		{
			xpSinceLastLevel += xp;
			while (levelInt < 20 && xpSinceLastLevel >= 1000f * (levelInt + 1))
				xpSinceLastLevel -= 1000f * ++levelInt;
		}
	}

	public class Pawn_SkillTracker
	{
		public List<SkillRecord> skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d }).ToList();
		public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
		/// <summary>
		/// Here the direct flag is ignored and xp is never scaled. In the game, xp is multiplied by
		/// the learning rate unless direct is true.
		/// </summary>
		public void Learn(SkillDef def, float xp, bool direct = false) => GetSkill(def)?.Learn(xp);
	}

	public class DirectPawnRelation : IExposable
	{
		public PawnRelationDef def;
		public Pawn otherPawn;

		public void ExposeData()
		{
			Scribe_Defs.Look(ref def, "def");
			Scribe_References.Look(ref otherPawn, "otherPawn");
		}
	}

	public class Pawn_RelationsTracker : IExposable
	{
		private List<DirectPawnRelation> directRelations = new List<DirectPawnRelation>();
		public List<DirectPawnRelation> DirectRelations => directRelations;

		public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn) =>
			directRelations.Add(new DirectPawnRelation { def = def, otherPawn = otherPawn });

		public void ExposeData() => Scribe_Collections.Look(ref directRelations, "directRelations", LookMode.Deep);
	}

	public class Trait
	{
		public TraitDef def;
		public int degree;
		public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; }
	}

	public class TraitSet
	{
		public List<Trait> allTraits = new List<Trait>();
		/// <summary>
		/// Every call appends the trait. The game refuses a trait the pawn already has.
		/// </summary>
		public void GainTrait(Trait trait) => allTraits.Add(trait);
		public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
	}

	public class Pawn_StoryTracker
	{
		public TraitSet traits = new TraitSet();
		public BackstoryDef Childhood { get; set; }
	}

	public class Thought_Memory
	{
		public ThoughtDef def;
		public int age;
	}

	public class MemoryThoughtHandler
	{
		public List<Thought_Memory> Memories = new List<Thought_Memory>();
		/// <summary>
		/// Every call adds a new memory. The game may merge it into an existing one or drop it at
		/// the def's stack limit.
		/// </summary>
		public void TryGainMemory(ThoughtDef def) => Memories.Add(new Thought_Memory { def = def });
	}

	public class ThoughtHandler
	{
		public MemoryThoughtHandler memories = new MemoryThoughtHandler();
	}

	public class Need_Mood
	{
		public ThoughtHandler thoughts = new ThoughtHandler();
	}

	public class Pawn_NeedsTracker
	{
		public Need_Mood mood = new Need_Mood();
	}

	public class Gene
	{
		public GeneDef def;
	}

	public class GeneSet : IExposable
	{
		public List<GeneDef> genes = new List<GeneDef>();
		public void ExposeData() => Scribe_Collections.Look(ref genes, "genes", LookMode.Def);
	}

	public class Pawn_GeneTracker
	{
		public XenotypeDef Xenotype;
		public string xenotypeName;
		public XenotypeIconDef iconDef;
		public List<Gene> Endogenes = new List<Gene>();
	}

	public static class PawnComponentsUtility
	{
		/// <summary>Gives a pawn the trackers its race has, leaving any it already has.</summary>
		public static void CreateInitialComponents(Pawn pawn)
		{
			pawn.health ??= new Pawn_HealthTracker(pawn);
			pawn.relations ??= new Pawn_RelationsTracker();
			if (!pawn.RaceProps.Humanlike) return;
			pawn.skills ??= new Pawn_SkillTracker();
			pawn.story ??= new Pawn_StoryTracker();
			pawn.needs ??= new Pawn_NeedsTracker();
			pawn.genes ??= new Pawn_GeneTracker { Xenotype = XenotypeDefOf.Baseliner };
		}
	}

	/// <summary>What a new pawn is made from; the stand-in reads the kind, faction, last name, endogenes, xenotype and life stage.</summary>
	public struct PawnGenerationRequest
	{
		public PawnKindDef KindDef;
		public Faction Faction;
		public string FixedLastName;
		public List<GeneDef> ForcedEndogenes;
		public XenotypeDef ForcedXenotype;
		public DevelopmentalStage DevelopmentalStages;

		/// <summary>
		/// Of all these parameters, the stub keeps only the kind, faction, fixed last name, forced
		/// endogenes, forced xenotype and developmental stage, and ignores the rest.
		/// </summary>
		public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, Planet.PlanetTile? tile = null,
			bool b5 = false, bool b6 = false, bool b7 = false, bool b8 = true, bool b9 = false, float f10 = 0f, bool b11 = false, bool b12 = true, bool b13 = false,
			bool b14 = true, bool b15 = true, bool b16 = false, bool b17 = false, bool b18 = false, bool b19 = false, float f20 = 0f, float f21 = 0f, object o22 = null,
			float f23 = 1f, object o24 = null, object o25 = null, object o26 = null, object o27 = null, object o28 = null, object o29 = null, object o30 = null,
			object o31 = null, string fixedLastName = null, object o33 = null, object o34 = null, object o35 = null, bool b36 = false, bool b37 = false, bool b38 = false,
			bool b39 = false, object o40 = null, List<GeneDef> forcedEndogenes = null, XenotypeDef forcedXenotype = null, object o43 = null, object o44 = null,
			float f45 = 0f, DevelopmentalStage developmentalStages = DevelopmentalStage.Adult, object o47 = null, object o48 = null, object o49 = null, bool b50 = false,
			bool b51 = false, bool b52 = false, int i53 = -1, int i54 = 0, bool b55 = false)
		{
			KindDef = kind;
			Faction = faction;
			FixedLastName = fixedLastName;
			ForcedEndogenes = forcedEndogenes;
			ForcedXenotype = forcedXenotype;
			DevelopmentalStages = developmentalStages;
		}
	}

	public static class PawnGenerator
	{
		private static readonly string[] FirstNames = { "Ada", "Ben", "Cleo", "Dax", "Eli", "Fay", "Gus", "Ivy", "Jon", "Kit" };
		private static readonly string[] LastNames = { "Reed", "Stone", "Vale", "Hart", "Moss" };

		public static Pawn GeneratePawn(PawnGenerationRequest request)
		{
			var pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
			pawn.kindDef = request.KindDef;
			pawn.factionInt = request.Faction;
			pawn.developmentalStage = request.DevelopmentalStages;
			PawnComponentsUtility.CreateInitialComponents(pawn);
			// Unlike the game, the stub gives a humanlike pawn no traits, backstory, skill levels
			// or age, only a gender, a name and genes.
			if (!pawn.RaceProps.Humanlike) return pawn;
			pawn.gender = Rand.Chance(0.5f) ? Gender.Male : Gender.Female;
			string first = FirstNames.RandomElement();
			pawn.Name = new NameTriple(first, first, request.FixedLastName ?? LastNames.RandomElement());
			pawn.genes.Xenotype = request.ForcedXenotype ?? XenotypeDefOf.Baseliner;
			pawn.genes.Endogenes = (request.ForcedEndogenes ?? new List<GeneDef>()).Select(d => new Gene { def = d }).ToList();
			return pawn;
		}
	}

	public static class MechanitorUtility
	{
		/// <summary>The game keeps a mech's overseer as a direct relation of the mech.</summary>
		public static Pawn GetOverseer(this Pawn mech) => mech.relations?.DirectRelations.FirstOrDefault(r => r.def.defName == "Overseer")?.otherPawn;
	}

	public class Building_Bed : Building
	{
		public bool Medical;
		public int SleepingSlotsCount => def.sleepingSlotsCount;
		/// <summary>Slots lie side by side along x from the bed's position.</summary>
		public IntVec3 GetSleepingSlotPos(int index) => Position + new IntVec3(index, 0, 0);
	}

	/// <summary>The social tab of the inspected pawn: shown for humanlike pawns.</summary>
	public class ITab_Pawn_Social
	{
		protected Pawn SelPawnForSocialInfo { get; set; }
		public ITab_Pawn_Social(Pawn selected) { SelPawnForSocialInfo = selected; }

		public bool IsVisible
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => SelPawnForSocialInfo.RaceProps.Humanlike;
		}
	}

	public class FloatMenuContext
	{
		public List<Pawn> ValidSelectedPawns;
		public Pawn FirstSelectedPawn => ValidSelectedPawns[0];
		public bool IsMultiselect => ValidSelectedPawns.Count > 1;
		public FloatMenuContext(List<Pawn> selectedPawns) { ValidSelectedPawns = selectedPawns; }
	}

	public abstract class FloatMenuOptionProvider
	{
		protected abstract bool Drafted { get; }
		protected abstract bool Undrafted { get; }
		protected abstract bool Multiselect { get; }
		public virtual bool Applies(FloatMenuContext context) => true;
		public virtual bool TargetPawnValid(Pawn target, FloatMenuContext context) => true;
		public virtual IEnumerable<FloatMenuOption> GetOptionsFor(Pawn clickedPawn, FloatMenuContext context) => Enumerable.Empty<FloatMenuOption>();

		internal bool SelectionAllowed(FloatMenuContext c) =>
			(Multiselect || !c.IsMultiselect) && (c.FirstSelectedPawn.Drafted ? Drafted : Undrafted);
	}

	public static class FloatMenuMakerMap
	{
		/// <summary>Asks every option provider found in the loaded assemblies for its options on the clicked pawn, as the game's right-click menu does.</summary>
		public static List<FloatMenuOption> GetOptions(List<Pawn> selectedPawns, Pawn clickedPawn)
		{
			var context = new FloatMenuContext(selectedPawns);
			return PlayDataLoader.AllTypes().Where(t => typeof(FloatMenuOptionProvider).IsAssignableFrom(t) && !t.IsAbstract)
				.Select(t => (FloatMenuOptionProvider)Activator.CreateInstance(t))
				.Where(p => p.SelectionAllowed(context) && p.Applies(context) && p.TargetPawnValid(clickedPawn, context))
				.SelectMany(p => p.GetOptionsFor(clickedPawn, context)).ToList();
		}
	}

	public class TargetingParameters
	{
		public bool canTargetPawns = true;
		public bool canTargetBuildings = true;
		public bool canTargetItems;
		/// <summary>
		/// The stub's CanTarget never reads this flag, while the game's checks it.
		/// </summary>
		public bool mapObjectTargetsMustBeAutoAttackable = true;
		public Predicate<TargetInfo> validator;

		public bool CanTarget(TargetInfo target)
		{
			Thing t = target.Thing;
			bool kindOk = t is Pawn ? canTargetPawns : t is Building ? canTargetBuildings : canTargetItems;
			return kindOk && (validator == null || validator(target));
		}
	}

	/// <summary>Targeting mode: BeginTargeting waits for the player's click, which the caller gives with ClickOn.</summary>
	public class Targeter
	{
		private TargetingParameters targetParams;
		private Action<LocalTargetInfo> action;
		public bool IsTargeting => action != null;

		public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action)
		{
			this.targetParams = targetParams;
			this.action = action;
		}

		public bool ClickOn(Thing thing)
		{
			if (action == null || !targetParams.CanTarget(new TargetInfo(thing))) return false;
			Action<LocalTargetInfo> chosen = action;
			action = null;
			chosen(thing);
			return true;
		}
	}
}

namespace RimWorld
{
	public static class GenDate
	{
		public const int TicksPerDay = 60000;
	}
}

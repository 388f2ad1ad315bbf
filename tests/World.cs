/*
 * Test helper: loads the mod once through the stand-in and builds a fresh game for each test, with a map,
 * a male mechanitor (Intellectual 20, so every install and injection succeeds), a second colonist and a
 * colony mech overseen by the mechanitor, all spawned. It clicks the menu as the player does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MechBaby;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MechBaby.Tests
{
	public class World
	{
		public readonly Map map;
		public readonly Pawn mechanitor, colonist, mech;

		public World(int seed = 1, int intellectual = 20)
		{
			PlayDataLoader.LoadAllPlayData(typeof(HarmonyPatches).Assembly);
			Current.Game = new Game();
			Rand.Seed = seed;
			Messages.history.Clear();
			map = MapGenerator.GenerateMap();
			mechanitor = Colonist(new IntVec3(10, 0, 10), intellectual);
			colonist = Colonist(new IntVec3(12, 0, 10), 4);
			mech = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Mech_Lifter"));
			mech.factionInt = Faction.OfPlayer;
			PawnComponentsUtility.CreateInitialComponents(mech);
			GenSpawn.Spawn(mech, new IntVec3(11, 0, 11), map);
			mech.relations.AddDirectRelation(DefDatabase<PawnRelationDef>.GetNamed("Overseer"), mechanitor);
		}

		public Pawn Colonist(IntVec3 cell, int intellectual)
		{
			Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, Faction.OfPlayer));
			pawn.gender = Gender.Male;
			pawn.skills.GetSkill(SkillDefOf.Intellectual).levelInt = intellectual;
			return (Pawn)GenSpawn.Spawn(pawn, cell, map);
		}

		public Thing Spawn(string defName, int x = 8)
		{
			Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
			if (thing is HumanSperm sperm) sperm.sourcePawn = colonist;
			return GenSpawn.Spawn(thing, new IntVec3(x, 0, 5), map);
		}

		public List<string> Menu(Pawn worker) => FloatMenuMakerMap.GetOptions(new List<Pawn> { worker }, mech).Select(o => (o.Disabled ? "disabled " : "") + o.Label).ToList();

		public string Label(string key) => key.Translate(mech.LabelShort);

		public void Shutdown() => mech.jobs.StartJob(JobMaker.MakeJob(JobDefOf.SelfShutdown));

		/// <summary>Chooses the option of that key, clicks the target if asked for one, and ticks until the job ends.</summary>
		public void Choose(string key, Thing target = null, Pawn worker = null)
		{
			worker ??= mechanitor;
			FloatMenuMakerMap.GetOptions(new List<Pawn> { worker }, mech).First(o => o.Label == Label(key)).Chosen();
			if (Find.Targeter.IsTargeting) Find.Targeter.ClickOn(target);
			TickUntil(() => worker.CurJob == null, GenDate.TicksPerDay);
		}

		public void InstallWomb(string item = "MechBaby_ArtificialWombItem")
		{
			Shutdown();
			Choose("MechBaby_MenuInstallWomb", Spawn(item));
		}

		public void Ovulate() => TickUntil(() => MechBabyValidator.IsOvulating(mech), 30 * GenDate.TicksPerDay);

		public Hediff_MechGestation Conceive(string item = "MechBaby_ArtificialWombItem")
		{
			InstallWomb(item);
			Ovulate();
			Choose("MechBaby_MenuInjectSperm", Spawn("MechBaby_HumanSperm", 9));
			return (Hediff_MechGestation)mech.health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Gestation);
		}

		public void Tick(int ticks)
		{
			for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
		}

		public bool TickUntil(Func<bool> done, int limit)
		{
			for (int i = 0; i < limit && !done(); i++) Find.TickManager.DoSingleTick();
			return done();
		}

		public List<string> Hediffs(Pawn pawn) => pawn.health.hediffSet.hediffs.Select(h => h.def.defName).ToList();
	}
}

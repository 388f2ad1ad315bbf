/*
 * The start: does the game's part through the stand-in (loads the mod, makes a map, colonists, a mech, a bed and
 * items, ticks time, clicks the mech's menu) and runs every job of the mod in order, printing what each one did.
 * Usage: dotnet run --project example [-- tier (1-3)] [--lovin] [--seed N]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MechBaby;
using RimWorld;
using Verse;
using Verse.AI;

namespace MechBabyExample
{
	public static class Program
	{
		private static Pawn mech;

		public static int Main(string[] args)
		{
			// The first argument that does not start with "--" is read as the tier, and a missing
			// or non-numeric one gives 1. The value must be 1 to 3 because it indexes wombItems by
			// tier - 1, so tier 2 picks the bionic womb item.
			int tier = int.TryParse(args.FirstOrDefault(a => !a.StartsWith("--")), out int t) ? t : 1;
			bool lovin = args.Contains("--lovin");
			int seedAt = Array.IndexOf(args, "--seed");
			// The seed defaults to 1, so repeated runs print the same story. "--seed" must be
			// followed by an integer, or int.Parse throws or the index runs past the array.
			Rand.Seed = seedAt >= 0 ? int.Parse(args[seedAt + 1]) : 1;

			Console.WriteLine("== 1. Loading the mod");
			PlayDataLoader.LoadAllPlayData(typeof(HarmonyPatches).Assembly);
			// The check passes when any method Harmony has patched is declared on
			// ITab_Pawn_Social, which shows that loading the mod assembly applied its patches.
			Console.WriteLine("Harmony patch on ITab_Pawn_Social.IsVisible: " + (HarmonyLib.Harmony.GetAllPatchedMethods().Any(m => m.DeclaringType == typeof(ITab_Pawn_Social)) ? "in" : "missing"));

			Console.WriteLine("== 2. A map, two colonists, a mech, a double bed, a tier " + tier + " womb and sperm");
			Map map = MapGenerator.GenerateMap();
			Pawn mechanitor = Colonist(map, new IntVec3(10, 0, 10), Gender.Male, 10);
			Pawn colonist = Colonist(map, new IntVec3(12, 0, 10), Gender.Male, 4);
			// The mech is made with ThingMaker instead of PawnGenerator, so its faction and
			// trackers are set by hand before it is spawned.
			mech = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Mech_Lifter"));
			mech.factionInt = Faction.OfPlayer;
			PawnComponentsUtility.CreateInitialComponents(mech);
			GenSpawn.Spawn(mech, new IntVec3(11, 0, 11), map);
			Thing bed = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("DoubleBed")), new IntVec3(5, 0, 5), map);
			string[] wombItems = { "MechBaby_ArtificialWombItem", "MechBaby_BionicWombItem", "MechBaby_ArchotechWombItem" };
			Thing womb = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(wombItems[tier - 1])), new IntVec3(8, 0, 8), map);
			var sperm = (HumanSperm)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("MechBaby_HumanSperm"));
			// The sperm is tied to the second colonist, not to the mechanitor who becomes the
			// overseer.
			sperm.sourcePawn = colonist;
			GenSpawn.Spawn(sperm, new IntVec3(9, 0, 8), map);
			Console.WriteLine("Spawned: " + string.Join(", ", map.things.Select(x => x.LabelShort)));

			Console.WriteLine("== 3. Social tab of the mech");
			// The same query is made before and after the Overseer relation is added, so any
			// change in the printed value comes from that relation.
			Console.WriteLine("Before it has an overseer: visible = " + new ITab_Pawn_Social(mech).IsVisible);
			mech.relations.AddDirectRelation(DefDatabase<PawnRelationDef>.GetNamed("Overseer"), mechanitor);
			Console.WriteLine("With " + mechanitor.LabelShort + " as its overseer: visible = " + new ITab_Pawn_Social(mech).IsVisible);

			Console.WriteLine("== 4. A mistake: the menu of a mech that is awake, and of a colonist who is not its overseer");
			// The mech has no SelfShutdown job yet, so it is not dormant, and the second colonist
			// is not its overseer. The printed menus show what each of them is offered.
			Menu(mechanitor);
			Menu(colonist);

			Console.WriteLine("== 5. Installing the womb on the dormant mech");
			// Starting SelfShutdown makes MechBabyValidator.IsDormant true for the mech.
			mech.jobs.StartJob(JobMaker.MakeJob(JobDefOf.SelfShutdown));
			// Each Choose ticks until the worker's job ends, so the install is retried up to 10
			// times and stops as soon as a womb hediff is present.
			for (int i = 0; i < 10 && !MechBabyValidator.HasWomb(mech); i++) Choose(mechanitor, "MechBaby_MenuInstallWomb", womb);
			Console.WriteLine("Mech's hediffs: " + Hediffs(mech));

			Console.WriteLine("== 6. The ovulation cycle");
			// All printed days are measured from this tick.
			int start = Find.TickManager.TicksGame;
			// Each wait is capped at 60 days of ticks, so a window that never opens still lets the
			// run go on.
			TickUntil(() => MechBabyValidator.IsOvulating(mech), 60 * GenDate.TicksPerDay);
			Console.WriteLine("Ovulation opens on day " + Day(start));
			TickUntil(() => !MechBabyValidator.IsOvulating(mech), 60 * GenDate.TicksPerDay);
			Console.WriteLine("Ovulation closes on day " + Day(start));
			// Each try waits for the next window and then either sends the mechanitor to the bed
			// with the lovin option or uses the injection option on the sperm. It stops after 10
			// tries or once the mech counts as pregnant.
			for (int i = 0; i < 10 && !MechBabyValidator.IsPregnant(mech); i++)
			{
				TickUntil(() => MechBabyValidator.IsOvulating(mech), 60 * GenDate.TicksPerDay);
				Console.WriteLine("Ovulating again on day " + Day(start));
				if (lovin) Choose(mechanitor, "MechBaby_MenuLovin", bed);
				else Choose(mechanitor, "MechBaby_MenuInjectSperm", sperm);
			}

			Console.WriteLine("== 7. Gestation");
			Hediff gestation = mech.health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Gestation);
			// The loop runs until the gestation hediff is no longer in the mech's hediff list and
			// prints its state every 3 in-game days.
			for (int day = 0; gestation.pawn.health.hediffSet.hediffs.Contains(gestation); day += 3)
			{
				Console.WriteLine("Day " + day + ": " + gestation.LabelCap + gestation.TipStringExtra.Replace("\n", "; "));
				Tick(3 * GenDate.TicksPerDay);
			}
			Console.WriteLine("Mech's hediffs: " + Hediffs(mech));

			Console.WriteLine("== 8. Extracting the baby");
			// The mech is shut down again because it woke during the earlier steps.
			mech.jobs.StartJob(JobMaker.MakeJob(JobDefOf.SelfShutdown));
			Choose(mechanitor, "MechBaby_MenuExtractBaby", null);
			// The newborn is found by its developmental stage. First throws if no newborn was
			// spawned.
			Pawn baby = map.mapPawns.AllPawnsSpawned.First(p => p.developmentalStage == DevelopmentalStage.Newborn);
			Console.WriteLine("Baby: " + baby.Name + ", " + baby.gender + ", xenotype " + baby.genes.Xenotype.label);
			Console.WriteLine("Baby's relations: " + string.Join(", ", baby.relations.DirectRelations.Select(r => r.def.label + " " + r.otherPawn.LabelShort)));
			Console.WriteLine("Baby's hediffs: " + Hediffs(baby));
			Console.WriteLine("Baby's traits: " + string.Join(", ", baby.story.traits.allTraits.Select(x => x.def.label)) + "; childhood: " + baby.story.Childhood?.label);
			Console.WriteLine("Mech's hediffs: " + Hediffs(mech));
			foreach (Pawn p in new[] { mechanitor, colonist })
				Console.WriteLine(p.LabelShort + "'s memories: " + string.Join(", ", p.needs.mood.thoughts.memories.Memories.Select(m => m.def.defName)));

			Console.WriteLine("== 9. Removing the womb");
			for (int i = 0; i < 10 && MechBabyValidator.HasWomb(mech); i++) Choose(mechanitor, "MechBaby_MenuRemoveWomb", null);
			// This counts the things on the map whose def carries a WombTierExtension.
			Console.WriteLine("Mech's hediffs: " + Hediffs(mech) + "; womb items on the map: " + map.things.Count(x => MechBabyValidator.IsValidWombItem(x)));

			Console.WriteLine("== 10. Save and load");
			string path = Path.Combine(Path.GetTempPath(), "MechBaby-example.sav");
			// The game is saved to a temp file and loaded back from it, so the queries below read
			// the reloaded map from Find.Maps.
			GameDataSaveLoader.SaveGame(path);
			GameDataSaveLoader.LoadGame(path);
			Map loaded = Find.Maps[0];
			Console.WriteLine("Loaded on tick " + Find.TickManager.TicksGame + ": " + string.Join(", ", loaded.things.Select(x => x.LabelShort)));
			Pawn loadedBaby = loaded.mapPawns.AllPawnsSpawned.First(p => p.developmentalStage == DevelopmentalStage.Newborn);
			Pawn loadedMech = loaded.mapPawns.AllPawnsSpawned.First(p => p.RaceProps.IsMechanoid);
			Console.WriteLine("Baby's hediffs: " + Hediffs(loadedBaby) + "; mech's hediffs: " + Hediffs(loadedMech));
			return 0;
		}

		/// <summary>
		/// The colonist is generated, then given a fixed gender and Intellectual level before it is
		/// spawned on the given cell.
		/// </summary>
		private static Pawn Colonist(Map map, IntVec3 cell, Gender gender, int intellectual)
		{
			Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, Faction.OfPlayer));
			pawn.gender = gender;
			pawn.skills.GetSkill(SkillDefOf.Intellectual).levelInt = intellectual;
			return (Pawn)GenSpawn.Spawn(pawn, cell, map);
		}

		/// <summary>
		/// The mech is always the clicked pawn. Each option is printed, with disabled ones marked.
		/// </summary>
		private static List<FloatMenuOption> Menu(Pawn worker)
		{
			List<FloatMenuOption> options = FloatMenuMakerMap.GetOptions(new List<Pawn> { worker }, mech);
			Console.WriteLine(worker.LabelShort + "'s menu on " + mech.LabelShort + ":");
			foreach (FloatMenuOption o in options) Console.WriteLine("  " + (o.Disabled ? "[disabled] " : "") + o.Label);
			return options;
		}

		/// <summary>Shows the menu, chooses the option of that key, clicks the target if it asks for one, and ticks until the job ends.</summary>
		private static void Choose(Pawn worker, string key, Thing target)
		{
			// The option is matched by its translated label with the mech's name filled in. First
			// throws if the menu has no option with that label.
			string label = key.Translate(mech.LabelShort);
			FloatMenuOption option = Menu(worker).First(o => o.Label == label);
			Console.WriteLine("> " + label);
			option.Chosen();
			// A target is clicked only when the chosen option started targeting, so a null target
			// is passed when the option acts at once.
			if (Find.Targeter.IsTargeting) Find.Targeter.ClickOn(target);
			// The wait is capped at one day of ticks. The last end condition is printed whether or
			// not the job has finished.
			TickUntil(() => worker.CurJob == null, GenDate.TicksPerDay);
			Console.WriteLine("Job ended: " + worker.jobs.lastJobEndCondition);
		}

		private static void Tick(int ticks)
		{
			for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
		}

		private static void TickUntil(Func<bool> done, int limit)
		{
			// The condition is checked before every tick, so no tick runs if it already holds. The
			// caller is not told whether the limit was hit.
			for (int i = 0; i < limit && !done(); i++) Find.TickManager.DoSingleTick();
		}

		/// <summary>
		/// The result is the elapsed time in days with up to two decimals. For example, 90000 ticks
		/// after start gives "1.5".
		/// </summary>
		private static string Day(int start) => ((Find.TickManager.TicksGame - start) / (float)GenDate.TicksPerDay).ToString("0.##");

		private static string Hediffs(Pawn pawn) => string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => h.LabelCap));
	}
}

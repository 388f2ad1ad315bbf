/*
 * One test per job of the mod, run through the float menu and the job drivers as the game joins them.
 */
using System.IO;
using System.Linq;
using MechBaby;
using RimWorld;
using Verse;
using Xunit;

namespace MechBaby.Tests
{
	/// <summary>
	/// Each test builds its own World, which reloads play data and replaces Current.Game, so the
	/// tests run one at a time because the assembly turns off test parallelization.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void StartupPatchShowsTheSocialTabOfAMechWithARelation()
		{
			var w = new World();
			// This mech gets no Overseer relation, while World links w.mech to the mechanitor, so
			// the relation is the only difference between the two tab checks.
			var lone = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Mech_Lifter")), new IntVec3(3, 0, 3), w.map);
			lone.factionInt = Faction.OfPlayer;
			PawnComponentsUtility.CreateInitialComponents(lone);

			Assert.False(new ITab_Pawn_Social(lone).IsVisible);
			Assert.True(new ITab_Pawn_Social(w.mech).IsVisible);
		}

		[Fact]
		public void MenuOptionsFollowTheMechsState()
		{
			var w = new World();
			// While the mech is awake, the install option is still listed but disabled with the
			// dormant reason. With no womb, only plain lovin is offered. World.Menu adds the
			// "disabled " prefix, and each label is its key translated with the mech's short
			// label.
			Assert.Equal(new[] { "disabled " + w.Label("MechBaby_MenuInstallWomb") + " (" + "MechBaby_NeedsDormant".Translate() + ")", w.Label("MechBaby_MenuLovinPlain") }, w.Menu(w.mechanitor));
			w.Shutdown();
			Assert.Equal(new[] { w.Label("MechBaby_MenuInstallWomb"), w.Label("MechBaby_MenuLovinPlain") }, w.Menu(w.mechanitor));
			w.InstallWomb();
			// Once the womb is in, removal replaces installing and lovin splits into a trying
			// variant and a no-baby variant.
			Assert.Equal(new[] { w.Label("MechBaby_MenuRemoveWomb"), w.Label("MechBaby_MenuLovin"), w.Label("MechBaby_MenuLovinNoBaby") }, w.Menu(w.mechanitor));
			w.Ovulate();
			// Assert.Equal compares the sequences in order, so inject sperm must sit between
			// removal and the lovin options.
			Assert.Equal(new[] { w.Label("MechBaby_MenuRemoveWomb"), w.Label("MechBaby_MenuInjectSperm"), w.Label("MechBaby_MenuLovin"), w.Label("MechBaby_MenuLovinNoBaby") }, w.Menu(w.mechanitor));
			w.Choose("MechBaby_MenuInjectSperm", w.Spawn("MechBaby_HumanSperm"));
			// After injection the mech is pregnant, and the mechanitor is offered no option at
			// all.
			Assert.Empty(w.Menu(w.mechanitor));
		}

		[Fact]
		public void InstallingAWombUsesUpTheItem()
		{
			var w = new World();
			w.InstallWomb();

			Assert.Contains("MechBaby_WombInstalled", w.Hediffs(w.mech));
			Assert.DoesNotContain(w.map.things, MechBabyValidator.IsValidWombItem);
			// World clears Messages.history on creation, so this message can only come from this
			// install.
			Assert.Contains("MechBaby_WombInstalledMessage".Translate(w.mech.LabelShort).ToString(), Messages.history);
		}

		[Fact]
		public void RemovingTheWombPutsItsItemBackAndEndsOvulation()
		{
			var w = new World();
			// The bionic tier is used so the returned item can be told apart from the default
			// artificial womb.
			w.InstallWomb("MechBaby_BionicWombItem");
			w.Ovulate();
			w.Choose("MechBaby_MenuRemoveWomb");

			// The mech ends with no hediffs at all, so nothing from the womb or the cycle is left.
			Assert.Empty(w.Hediffs(w.mech));
			Assert.Equal("MechBaby_BionicWombItem", Assert.Single(w.map.things, MechBabyValidator.IsValidWombItem).def.defName);
		}

		[Fact]
		public void InjectingSpermStartsAGestationFathoredByTheDonor()
		{
			var w = new World();
			Hediff_MechGestation gestation = w.Conceive();

			// World.Spawn sets the sperm's sourcePawn to the colonist, so the father comes from
			// the item and not from the mechanitor who injects it.
			Assert.Same(w.colonist, gestation.father);
			Assert.False(MechBabyValidator.IsOvulating(w.mech));
			Assert.DoesNotContain(w.map.things, MechBabyValidator.IsValidSpermItem);
		}

		[Fact]
		public void LovinInABedWhileOvulatingMakesTheMechPregnant()
		{
			var w = new World();
			Thing bed = w.Spawn("DoubleBed", 2);
			w.InstallWomb();
			w.Ovulate();
			// Conception by lovin is random, so this tries up to ten times and stops once the mech
			// is pregnant. Each Choose ticks for up to a day until the mechanitor's job ends.
			for (int i = 0; i < 10 && !MechBabyValidator.IsPregnant(w.mech); i++) w.Choose("MechBaby_MenuLovin", bed);

			// With lovin, the mechanitor is the father, not the sperm donor.
			Assert.Same(w.mechanitor, ((Hediff_MechGestation)w.mech.health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Gestation)).father);
			// The mech ends in the bed's second sleeping slot.
			Assert.Equal(((Building_Bed)bed).GetSleepingSlotPos(1), w.mech.Position);
			Assert.Contains(w.mechanitor.needs.mood.thoughts.memories.Memories, m => m.def == MechBabyDefOf.MechBaby_LovinWithMech);
		}

		[Fact]
		public void GestationCountsDownAndTurnsIntoReadyToBirth()
		{
			var w = new World();
			Hediff_MechGestation gestation = w.Conceive();
			// The artificial womb gestates for 18 days, so after 9 ticked days the label reads 9
			// remaining.
			w.Tick(9 * GenDate.TicksPerDay);
			Assert.Equal("MechBaby_DaysRemaining".Translate(9).ToString(), gestation.LabelInBrackets);
			Assert.EndsWith("MechBaby_BiologicalFather".Translate() + ": " + w.colonist.LabelShort, gestation.TipStringExtra);

			// The limit is the remaining 9 days plus 10 ticks of slack. TickUntil returns true
			// only if the hediff appeared within that limit.
			Assert.True(w.TickUntil(() => w.Hediffs(w.mech).Contains("MechBaby_ReadyToBirth"), 9 * GenDate.TicksPerDay + 10));
			// This relies on ReadyToBirth being the most recently added hediff.
			var ready = (Hediff_ReadyToBirth)w.mech.health.hediffSet.hediffs.Last();
			Assert.Same(w.colonist, ready.father);
			Assert.DoesNotContain("MechBaby_Gestation", w.Hediffs(w.mech));
		}

		[Fact]
		public void ExtractingTheBabyLinksItToItsParents()
		{
			var w = new World();
			w.Conceive();
			// Nineteen days covers the whole 18-day gestation.
			w.TickUntil(() => w.Hediffs(w.mech).Contains("MechBaby_ReadyToBirth"), 19 * GenDate.TicksPerDay);
			// Extraction is offered enabled only while the mech is dormant.
			w.Shutdown();
			w.Choose("MechBaby_MenuExtractBaby");

			Pawn baby = w.map.mapPawns.AllPawnsSpawned.Single(p => p.developmentalStage == DevelopmentalStage.Newborn);
			Assert.Contains(baby.relations.DirectRelations, r => r.def.defName == "Parent" && r.otherPawn == w.colonist);
			Assert.Contains("MechBaby_BornFromMech", w.Hediffs(baby));
			// The womb stays and a Parent hediff follows it, in that order, and the gestation is
			// gone.
			Assert.Equal(new[] { "MechBaby_WombInstalled", "MechBaby_Parent" }, w.Hediffs(w.mech));
			Assert.Contains(w.colonist.needs.mood.thoughts.memories.Memories, m => m.def == MechBabyDefOf.MechBaby_BirthedByMyMech_Mechanitor);
			Assert.Contains(w.mechanitor.needs.mood.thoughts.memories.Memories, m => m.def == MechBabyDefOf.MechBaby_BirthedByMech_Colonist);
		}

		[Fact]
		public void OvulationOpensAndClosesOnTheRacesCycleDays()
		{
			var w = new World();
			w.InstallWomb();
			// The cycle is measured from the tick the install finished.
			int start = Find.TickManager.TicksGame;
			var props = new CompProperties_CanGestate();

			w.Ovulate();
			// Ovulation opens the window length before the cycle ends. For example, a 20-day cycle
			// with a 3-day window would open at day 17. The tolerance is one tick.
			Assert.Equal((props.ovulationCycleDays - props.ovulationWindowDays) * GenDate.TicksPerDay, Find.TickManager.TicksGame - start, 1f);
			w.TickUntil(() => !MechBabyValidator.IsOvulating(w.mech), 30 * GenDate.TicksPerDay);
			// The window closes when the full cycle length has passed since install.
			Assert.Equal(props.ovulationCycleDays * GenDate.TicksPerDay, Find.TickManager.TicksGame - start, 1f);
		}

		[Fact]
		public void SaveAndLoadKeepTheCycleAndTheGestation()
		{
			var w = new World();
			w.InstallWomb("MechBaby_ArchotechWombItem");
			int start = Find.TickManager.TicksGame;
			// Ten days pass before saving, so loading must restore partial cycle progress rather
			// than restart it.
			w.Tick(10 * GenDate.TicksPerDay);
			string path = Path.Combine(Path.GetTempPath(), "MechBaby-test.sav");
			GameDataSaveLoader.SaveGame(path);
			GameDataSaveLoader.LoadGame(path);
			// Loading replaces the game objects, so the mech is looked up again instead of using
			// w.mech.
			Pawn mech = Find.Maps[0].mapPawns.AllPawnsSpawned.Single(p => p.RaceProps.IsMechanoid);
			Assert.True(w.TickUntil(() => MechBabyValidator.IsOvulating(mech), 20 * GenDate.TicksPerDay));
			// 23 days from install in total shows the save and load neither reset nor skipped the
			// cycle for the archotech womb.
			Assert.Equal(23 * GenDate.TicksPerDay, Find.TickManager.TicksGame - start, 1f);

			// The gestation is built by hand with a father and tier, so the second save has
			// something to carry.
			var gestation = (Hediff_MechGestation)HediffMaker.MakeHediff(MechBabyDefOf.MechBaby_Gestation, mech);
			gestation.SetFather(Find.Maps[0].mapPawns.AllPawnsSpawned.First(p => p.RaceProps.Humanlike));
			gestation.SetWombTier(MechBabyJobUtility.GetWombTierExtension(mech));
			mech.health.AddHediff(gestation);
			GameDataSaveLoader.SaveGame(path);
			GameDataSaveLoader.LoadGame(path);
			var loaded = (Hediff_MechGestation)Find.Maps[0].mapPawns.AllPawnsSpawned.Single(p => p.RaceProps.IsMechanoid).health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Gestation);
			// No ticks run between adding and loading, so the full 12 archotech days must remain.
			Assert.Equal("MechBaby_DaysRemaining".Translate(12).ToString(), loaded.LabelInBrackets);
			// The loaded father is a different object, so only the labels are compared.
			Assert.Equal(gestation.father.LabelShort, loaded.father.LabelShort);
		}
	}
}

/*
 * The rules and branches the jobs rest on: install chances and tiers, menu reasons, the lovin bed and
 * pregnancy rules, the birth fallback, the womb tier's effects on the baby, and the tier lookups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MechBaby;
using RimWorld;
using Verse;
using Xunit;

namespace MechBaby.Tests
{
	public class RuleTests
	{
		[Fact]
		public void InstallSucceedsByIntellectualAndAFailureDropsTheItem()
		{
			var w = new World();
			// Intellectual 20 gives a certain install, and a mech as worker gets 0.7.
			Assert.Equal(1f, MechBabyJobUtility.CalculateSuccessChance(w.mechanitor));
			Assert.Equal(0.7f, MechBabyJobUtility.CalculateSuccessChance(w.mech));

			// Intellectual 0 gives a 0.5 chance, so seeds are tried until one install fails. The
			// loop breaks at the first failure, leaving that World for the asserts.
			for (int seed = 1; seed < 30; seed++)
			{
				w = new World(seed, 0);
				Assert.Equal(0.5f, MechBabyJobUtility.CalculateSuccessChance(w.mechanitor));
				w.InstallWomb();
				if (!MechBabyValidator.HasWomb(w.mech)) break;
			}
			Assert.False(MechBabyValidator.HasWomb(w.mech));
			Assert.Contains("MechBaby_WombInstallFailed".Translate(w.mech.LabelShort).ToString(), Messages.history);
			// On failure the womb item is dropped back onto the map, not kept in hand.
			Assert.Single(w.map.things, MechBabyValidator.IsValidWombItem);
			Assert.Null(w.mechanitor.carryTracker.CarriedThing);
		}

		[Theory]
		[InlineData("MechBaby_ArtificialWombItem", "MechBaby_WombInstalled", 18)]
		[InlineData("MechBaby_BionicWombItem", "MechBaby_WombInstalled_Bionic", 15)]
		[InlineData("MechBaby_ArchotechWombItem", "MechBaby_WombInstalled_Archotech", 12)]
		public void TheWombTierGivesTheHediffAndGestationDays(string item, string hediff, int days)
		{
			var w = new World();
			Hediff_MechGestation gestation = w.Conceive(item);

			// The tier's womb hediff is the mech's first hediff.
			Assert.Equal(hediff, w.Hediffs(w.mech)[0]);
			Assert.Equal("MechBaby_DaysRemaining".Translate(days).ToString(), gestation.LabelInBrackets);
		}

		[Theory]
		[InlineData("awake")]
		[InlineData("not overseer")]
		[InlineData("drafted")]
		[InlineData("unreachable")]
		public void MenuShowsWhyAnOptionIsDisabled(string state)
		{
			var w = new World();
			Pawn worker = w.mechanitor;
			// Every state except "awake" shuts the mech down, so only the named condition differs
			// from the enabled case.
			if (state != "awake") w.Shutdown();
			if (state == "not overseer") worker = w.colonist;
			if (state == "drafted") w.mech.Drafted = true;
			// A despawned mechanitor gets no options, which the default arm expects.
			if (state == "unreachable") w.mechanitor.DeSpawn();

			List<string> menu = w.Menu(worker);
			string install = w.Label("MechBaby_MenuInstallWomb"), lovin = w.Label("MechBaby_MenuLovinPlain");
			// When drafted, the dormant mech still allows install, and only lovin is disabled for
			// calm.
			string[] expected = state switch
			{
				"awake" => new[] { "disabled " + install + " (" + "MechBaby_NeedsDormant".Translate() + ")", lovin },
				"not overseer" => new[] { "disabled " + install + " (" + "MechBaby_NotOverseer".Translate() + ")", "disabled " + lovin + " (" + "MechBaby_NotOverseer".Translate() + ")" },
				"drafted" => new[] { install, "disabled " + lovin + " (" + "MechBaby_NeedsCalm".Translate() + ")" },
				_ => new string[0],
			};
			Assert.Equal(expected, menu);
		}

		[Fact]
		public void ReadyToBirthHidesEveryOtherAction()
		{
			var w = new World();
			w.InstallWomb();
			// ReadyToBirth is added directly, without running a gestation.
			w.mech.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("MechBaby_ReadyToBirth"), w.mech));

			Assert.Equal(new[] { w.Label("MechBaby_MenuExtractBaby") }, w.Menu(w.mechanitor));
			// Ending the self-shutdown job wakes the mech, which disables extraction with the
			// dormant reason.
			w.mech.jobs.EndCurrentJob(Verse.AI.JobCondition.InterruptForced);
			Assert.Equal(new[] { "disabled " + w.Label("MechBaby_MenuExtractBaby") + " (" + "MechBaby_NeedsDormant".Translate() + ")" }, w.Menu(w.mechanitor));
		}

		[Fact]
		public void LovinTakesOnlyANonMedicalBedWithTwoSlots()
		{
			var w = new World();
			var medical = (Building_Bed)w.Spawn("DoubleBed", 2);
			medical.Medical = true;
			// A single bed at x=5 and the medical double bed must both be refused as targets.
			foreach (Thing bed in new Thing[] { w.Spawn("Bed", 5), medical })
			{
				// The last option here is plain lovin, which starts targeting for a bed.
				FloatMenuMakerMap.GetOptions(new List<Pawn> { w.mechanitor }, w.mech).Last().Chosen();
				Assert.False(Find.Targeter.ClickOn(bed));
			}
			Assert.True(Find.Targeter.ClickOn(w.Spawn("DoubleBed", 20)));
		}

		[Theory]
		[InlineData("MechBaby_MenuLovin", false)]
		[InlineData("MechBaby_MenuLovinNoBaby", true)]
		public void LovinMakesNoBabyUnlessTryingWhileOvulating(string option, bool ovulating)
		{
			var w = new World();
			Thing bed = w.Spawn("DoubleBed", 2);
			w.InstallWomb();
			if (ovulating) w.Ovulate();
			for (int i = 0; i < 4; i++) w.Choose(option, bed);

			Assert.False(MechBabyValidator.IsPregnant(w.mech));
			// The completion message appears on each of the four tries even though no pregnancy
			// results.
			Assert.Equal(4, Messages.history.Count(m => m == "MechBaby_LovinCompleted".Translate(w.mech.LabelShort)));
		}

		[Fact]
		public void WithoutTheReadyToBirthDefTheMechGivesBirthAtOnce()
		{
			var w = new World();
			Hediff_MechGestation gestation = w.Conceive();
			// The private static def table of PlayDataLoader is reached by reflection to remove
			// the ReadyToBirth def for this test.
			var defs = (Dictionary<System.Type, Dictionary<string, Def>>)typeof(PlayDataLoader).GetField("defs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Def ready = defs[typeof(HediffDef)]["MechBaby_ReadyToBirth"];
			defs[typeof(HediffDef)].Remove("MechBaby_ReadyToBirth");
			try
			{
				// A severity just under one lets the gestation finish within a single day of
				// ticks.
				gestation.Severity = 0.999f;
				w.TickUntil(() => !MechBabyValidator.IsPregnant(w.mech), GenDate.TicksPerDay);
			}
			finally
			{
				// The def is put back in finally, so it returns even if ticking throws.
				defs[typeof(HediffDef)]["MechBaby_ReadyToBirth"] = ready;
			}
			Pawn baby = w.map.mapPawns.AllPawnsSpawned.Single(p => p.developmentalStage == DevelopmentalStage.Newborn);
			Assert.Contains(baby.relations.DirectRelations, r => r.otherPawn == w.colonist);
			Assert.DoesNotContain("MechBaby_Gestation", w.Hediffs(w.mech));
		}

		[Theory]
		[InlineData(0, "BadBack Cataract")]
		[InlineData(1, "BadBack Cataract Asthma Frail")]
		[InlineData(2, "HeartArteryBlockage Asthma Carcinoma")]
		[InlineData(3, "Carcinoma HeartArteryBlockage Dementia")]
		public void IllnessWeightsPickTheSeverity(int weighted, string candidates)
		{
			// Each row raises one illness weight to 0.2 and leaves the others at their defaults.
			// The candidate lists overlap between severities.
			var ext = new WombTierExtension();
			if (weighted == 0) ext.illnessMildChance = 0.2f;
			if (weighted == 1) ext.illnessCommonChance = 0.2f;
			if (weighted == 2) ext.illnessBadChance = 0.2f;
			if (weighted == 3) ext.illnessSevereChance = 0.2f;
			for (int seed = 1; seed <= 8; seed++)
				Assert.Contains(Assert.Single(Baby(new World(seed), ext).health.hediffSet.hediffs).def.defName, candidates.Split(' '));
		}

		[Fact]
		public void TierEffectsOnTheBaby()
		{
			var w = new World();
			// A default extension adds no hediff.
			Assert.Empty(Baby(w, new WombTierExtension()).health.hediffSet.hediffs);

			// With every chance at 1, only the enhancement hediff, one trait and the childhood
			// result. Frailty and the severe illness leave nothing behind.
			Pawn enhanced = Baby(w, new WombTierExtension { mechaniteEnhancementChance = 1f, frailtyChance = 1f, illnessSevereChance = 1f });
			Assert.Equal(new[] { "MechBaby_MechaniteEnhancement" }, w.Hediffs(enhanced));
			Assert.Equal("MechBaby_MechaniteEnhanced", Assert.Single(enhanced.story.traits.allTraits).def.defName);
			Assert.Equal("MechBaby_Childhood_MechaniteEnhanced", enhanced.story.Childhood.defName);

			var frail = new WombTierExtension { frailtyChance = 1f };
			Pawn baby = Baby(w, frail);
			// Applying frailty a second time still leaves a single Wimp trait.
			Hediff_MechGestation.ApplyWombTierEffects(baby, frail);
			Assert.Equal("Wimp", Assert.Single(baby.story.traits.allTraits).def.defName);
		}

		[Fact]
		public void TheTierNumberTurnsBackIntoTheWombsExtension()
		{
			var w = new World();
			foreach (int tier in new[] { 1, 2, 3, 7 })
				Assert.Equal(tier > 3 ? 1 : tier, new Hediff_ReadyToBirth { wombTier = tier }.GetWombTierExtension().tier);

			// Without a womb there is no tier extension.
			Assert.Null(MechBabyJobUtility.GetWombTierExtension(w.mech));
			w.InstallWomb("MechBaby_BionicWombItem");
			Assert.Equal(2, MechBabyJobUtility.GetWombTierExtension(w.mech).tier);
		}

		/// <summary>
		/// Generates an unspawned player colonist in the current game and applies the tier effects
		/// to it directly.
		/// </summary>
		private static Pawn Baby(World w, WombTierExtension ext)
		{
			Pawn baby = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, Faction.OfPlayer));
			Hediff_MechGestation.ApplyWombTierEffects(baby, ext);
			return baby;
		}
	}
}

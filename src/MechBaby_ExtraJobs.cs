/*
 * Defines the four colonist jobs that work on a mechanoid with an installed womb: removing the
 * womb and dropping it as an item, inseminating it with a carried sperm item, delivering a baby
 * once it is ready to give birth, and sharing a bed with it. Each driver reserves its targets,
 * walks to them, runs a timed or waiting toil, and then applies the outcome in one instant toil at
 * the end. Work duration and success chance come from MechBabyJobUtility, based on the acting
 * colonist. Womb, ovulation and pregnancy checks come from MechBabyValidator. Insemination and
 * bed-sharing create a pregnancy the same way: they add a gestation hediff carrying the father and
 * womb tier, remove ovulation, and then make the mech drop its current job and look for a new one.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace MechBaby
{
	/// <summary>
	/// Removes the installed womb in any tier, together with ovulation, gestation and birth
	/// readiness, and drops the matching womb item next to the mech.
	/// </summary>
	public class JobDriver_RemoveWomb : JobDriver
	{
		private const TargetIndex MechInd = TargetIndex.A;
		public override bool TryMakePreToilReservations(bool errorOnFailed)
		{
			// Reserves the mech for this one pawn, so no other colonist can start a job on the
			// same mech at the same time.
			return this.pawn.Reserve(this.job.GetTarget(MechInd), this.job, 1, 1, null, errorOnFailed);
		}

		protected override IEnumerable<Toil> MakeNewToils()
		{
			// These conditions are rechecked while the job runs, so the job ends as soon as the
			// mech dies, despawns, becomes forbidden or loses its womb partway through.
			this.FailOnDestroyedNullOrForbidden(MechInd);
			this.FailOnDespawnedNullOrForbidden(MechInd);
			this.FailOn(() => {
				Pawn m = (this.job.GetTarget(MechInd).Thing as Pawn);
				if (m == null) return true;
				if (m.Dead) return true;
				if (!MechBabyValidator.HasWomb(m)) return true;
				return false;
			});

			yield return Toils_Goto.GotoThing(MechInd, PathEndMode.Touch);

			// The duration is computed once, when the toils are built, so a skill change during
			// the job does not shorten or lengthen it.
			int ticks = MechBabyJobUtility.CalculateWorkTicks(this.pawn);
			Toil action = Toils_General.WaitWith(MechInd, ticks, true, true).WithEffect(EffecterDefOf.MechRepairing, MechInd).PlaySustainerOrSound(SoundDefOf.RepairMech_Touch);
			// Marks the timed wait as Intellectual work for the game's skill handling.
			action.activeSkill = (() => SkillDefOf.Intellectual);
			yield return action;

			Toil apply = ToilMaker.MakeToil("RemoveWombApply");
			apply.initAction = delegate {
				Pawn actor = apply.actor;
				Pawn target = this.job.GetTarget(MechInd).Pawn;

				// Ends the job as Errored if target A no longer resolves to a pawn.
				if (target == null) { actor.jobs.EndCurrentJob(JobCondition.Errored); return; }

				// Check if removal succeeds
				float successChance = MechBabyJobUtility.CalculateSuccessChance(actor);

				// A chance of 0.7 succeeds on about 70% of attempts; a chance of 1 or more always
				// succeeds. On failure the womb stays in place.
				if (Rand.Chance(successChance))
				{
					// Pick the womb item to drop based on tier
					Hediff wombHediff = MechBabyValidator.GetAnyWombHediff(target);
					// The standard item is the default; it is also used if no womb hediff is found
					// or its def name matches neither named tier.
					string wombItemDef = "MechBaby_ArtificialWombItem";
					if (wombHediff != null)
					{
						if (wombHediff.def.defName == "MechBaby_WombInstalled_Archotech")
							wombItemDef = "MechBaby_ArchotechWombItem";
						else if (wombHediff.def.defName == "MechBaby_WombInstalled_Bionic")
							wombItemDef = "MechBaby_BionicWombItem";
					}

					// Remove the womb of any tier along with ovulation, gestation and birth readiness
					var t1 = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_WombInstalled");
					// A def that is not loaded comes back as null, and since no hediff has a null
					// def, a missing def simply matches nothing.
					var t2 = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_WombInstalled_Bionic");
					var t3 = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_WombInstalled_Archotech");
					var readyDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_ReadyToBirth");
					// ToList copies the matches before any removal, so the hediff list is not
					// changed while it is being enumerated.
					foreach (var h in target.health.hediffSet.hediffs.Where(h => h.def == t1 || h.def == t2 || h.def == t3 || h.def == MechBabyDefOf.MechBaby_Ovulation || h.def == MechBabyDefOf.MechBaby_Gestation || h.def == readyDef).ToList()) target.health.RemoveHediff(h);

					// Reset the mech in the ovulation tracker
					var tracker = target.Map?.GetComponent<MapComponent_MechOvulationTracker>();
					// Map is null for a mech that is not spawned, and in that case the tracker
					// reset is skipped.
					tracker?.ResetMech(target);

					// Drop womb item
					ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(wombItemDef) ?? MechBabyDefOf.MechBaby_ArtificialWombItem;
					Thing womb = ThingMaker.MakeThing(def);
					GenPlace.TryPlaceThing(womb, target.Position, target.Map, ThingPlaceMode.Near);

					// Gain XP
					actor.skills?.Learn(SkillDefOf.Intellectual, 150f, false);

					Messages.Message("MechBaby_WombRemovedMessage".Translate(target.LabelShort), target, MessageTypeDefOf.PositiveEvent, true);
				}
				else
				{
					// Failed - keep womb, but still gain some XP
					actor.skills?.Learn(SkillDefOf.Intellectual, 50f, false);
					Messages.Message("MechBaby_WombRemoveFailed".Translate(target.LabelShort), target, MessageTypeDefOf.NeutralEvent, true);
				}
			};
			apply.defaultCompleteMode = ToilCompleteMode.Instant;
			yield return apply;
		}
	}

	/// <summary>
	/// Target A is the sperm item and target B is the ovulating mech; the colonist carries the item
	/// to the mech and, if the roll succeeds, starts a pregnancy.
	/// </summary>
	public class JobDriver_InjectSperm : JobDriver
	{
		private const TargetIndex SpermInd = TargetIndex.A;
		private const TargetIndex MechInd = TargetIndex.B;
		public override bool TryMakePreToilReservations(bool errorOnFailed)
		{
			// Use multiple steps: first reserve sperm, then reserve mech separately
			if (!this.pawn.Reserve(this.job.GetTarget(SpermInd), this.job, 1, 1, null, errorOnFailed))
				return false;
			if (!this.pawn.Reserve(this.job.GetTarget(MechInd), this.job, 1, 1, null, errorOnFailed))
				return false;
			return true;
		}
		protected override IEnumerable<Toil> MakeNewToils()
		{
			this.FailOnDestroyedNullOrForbidden(SpermInd);
			this.FailOnDestroyedNullOrForbidden(MechInd);
			this.FailOnDespawnedNullOrForbidden(MechInd);
			// The mech must still have a womb, be ovulating and not be pregnant for the whole job;
			// if ovulation ends on the way, the job fails.
			this.FailOn(() => {
				Pawn m = (this.job.GetTarget(MechInd).Thing as Pawn);
				if (m == null) return true;
				if (m.Dead) return true;
				if (!MechBabyValidator.HasWomb(m)) return true;
				if (!MechBabyValidator.IsOvulating(m)) return true;
				if (MechBabyValidator.IsPregnant(m)) return true;
				return false;
			});

			// Walks to the sperm item, picks it up and carries it to the mech.
			yield return Toils_Goto.GotoThing(SpermInd, PathEndMode.ClosestTouch).FailOnForbidden(SpermInd);
			yield return Toils_Haul.StartCarryThing(SpermInd, false);
			yield return Toils_Goto.GotoThing(MechInd, PathEndMode.Touch);

			// Stop the mech's current jobs
			Toil stopMech = ToilMaker.MakeToil("StopMechForSperm");
			// Stops whatever the mech is doing so that it stays in place for the procedure.
			stopMech.initAction = delegate {
				Pawn mech = (Pawn)this.job.GetTarget(MechInd).Thing;
				mech.jobs.StopAll();
			};
			stopMech.defaultCompleteMode = ToilCompleteMode.Instant;
			yield return stopMech;

			int ticks = MechBabyJobUtility.CalculateWorkTicks(this.pawn);
			Toil work = Toils_General.WaitWith(MechInd, ticks, true, true)
				.WithEffect(EffecterDefOf.MechRepairing, MechInd)
				.PlaySustainerOrSound(SoundDefOf.RepairMech_Touch);
			work.activeSkill = (() => SkillDefOf.Intellectual);
			// If the mech picks up a new job during the wait, this stops it again on every tick,
			// keeping the mech still until the work is done.
			work.tickAction = delegate {
				Pawn targetPawn = (Pawn)this.job.GetTarget(MechInd).Thing;
				if (targetPawn.CurJob != null && targetPawn.CurJob.def != JobDefOf.Wait_MaintainPosture)
					targetPawn.jobs.StopAll();
			};
			yield return work;

			// Injection / Apply the insemination
			Toil apply = ToilMaker.MakeToil("InjectSpermApply");
			apply.initAction = delegate {
				Pawn inseminator = apply.actor;
				Pawn mech = this.job.GetTarget(MechInd).Pawn;
				// The carried item is used here rather than target A, because after pickup the
				// carried thing is the one that gets consumed.
				Thing sperm = inseminator.carryTracker.CarriedThing;

				if (mech == null || sperm == null) { inseminator.jobs.EndCurrentJob(JobCondition.Errored); return; }
				if (Rand.Chance(MechBabyJobUtility.CalculateSuccessChance(inseminator)))
				{
					// Prefer the DNA donor (sperm provider) if the sperm has a source, fall back to inseminator
					Pawn donor = (sperm as HumanSperm)?.sourcePawn ?? inseminator;

					var abdomenPart = JobDriver_InstallWomb.FindAbdomenPart(mech);
					// The gestation hediff is attached to the mech's abdomen part. Its father and
					// womb tier are set before AddHediff so that they are in place when the hediff
					// is added.
					var gestation = (Hediff_MechGestation)HediffMaker.MakeHediff(MechBabyDefOf.MechBaby_Gestation, mech, abdomenPart);
					gestation.SetFather(donor);
					gestation.SetWombTier(MechBabyJobUtility.GetWombTierExtension(mech));
					mech.health.AddHediff(gestation, null, null);

					var ov = mech.health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Ovulation);
					// Removing ovulation means IsOvulating no longer holds, which blocks a second
					// insemination of the same mech.
					if (ov != null) mech.health.RemoveHediff(ov);

					// From a carried stack of 3, one unit is split off and destroyed and 2 stay
					// carried; a single item is taken out of the carry container and destroyed.
					if (sperm.stackCount > 1) sperm.SplitOff(1).Destroy();
					else { inseminator.carryTracker.innerContainer.Remove(sperm); sperm.Destroy(); }

					inseminator.skills?.Learn(SkillDefOf.Intellectual, 200f, false);
					Messages.Message("MechBaby_SpermInjected".Translate(mech.LabelShort), mech, MessageTypeDefOf.PositiveEvent, true);
				}
				else
				{
					// On failure the sperm is dropped near the colonist and not used up, and the
					// colonist gets 50 XP instead of 200.
					inseminator.carryTracker.TryDropCarriedThing(inseminator.Position, ThingPlaceMode.Near, out Thing _);
					inseminator.skills?.Learn(SkillDefOf.Intellectual, 50f, false);
					Messages.Message("MechBaby_SpermInjectFailed".Translate(mech.LabelShort), mech, MessageTypeDefOf.NeutralEvent, true);
				}

				// Clean up: end the mech's current job so it can pick up work again
				mech.jobs.EndCurrentJob(JobCondition.InterruptForced);
				mech.jobs.CheckForJobOverride();
			};
			apply.defaultCompleteMode = ToilCompleteMode.Instant;
			yield return apply;
		}
	}

	/// <summary>
	/// Delivers the baby from a mech that has the ready-to-birth hediff, using the father and
	/// xenotype data stored on that hediff.
	/// </summary>
	public class JobDriver_ExtractBaby : JobDriver
	{
		private const TargetIndex MechInd = TargetIndex.A;
		public override bool TryMakePreToilReservations(bool errorOnFailed)
		{
			return this.pawn.Reserve(this.job.GetTarget(MechInd), this.job, 1, 1, null, errorOnFailed);
		}

		protected override IEnumerable<Toil> MakeNewToils()
		{
			this.FailOnDestroyedNullOrForbidden(MechInd);
			this.FailOnDespawnedNullOrForbidden(MechInd);
			this.FailOn(() => {
				Pawn target = this.job.GetTarget(MechInd).Thing as Pawn;
				if (target == null) return true;
				if (target.Dead) return true;
				// The silent lookup makes the job fail if the def is not loaded, instead of
				// logging an error.
				var readyDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_ReadyToBirth");
				if (readyDef == null) return true;
				if (!target.health.hediffSet.HasHediff(readyDef)) return true;
				return false;
			});

			yield return Toils_Goto.GotoThing(MechInd, PathEndMode.Touch);

			// Perform the extraction with a waiting timer
			int ticks = MechBabyJobUtility.CalculateWorkTicks(this.pawn);
			Toil action = Toils_General.WaitWith(MechInd, ticks, true, true).WithEffect(EffecterDefOf.MechRepairing, MechInd).PlaySustainerOrSound(SoundDefOf.RepairMech_Touch);
			action.activeSkill = (() => SkillDefOf.Intellectual);
			yield return action;

			Toil apply = ToilMaker.MakeToil("ExtractBabyApply");
			apply.initAction = delegate {
				Pawn actor = apply.actor;
				Pawn target = this.job.GetTarget(MechInd).Pawn;

				if (target == null) { actor.jobs.EndCurrentJob(JobCondition.Errored); return; }

				// This point is reached only after the fail check has found this def, so the
				// non-silent lookup succeeds here as well.
				var readyDef = DefDatabase<HediffDef>.GetNamed("MechBaby_ReadyToBirth");
				var readyHediff = target.health.hediffSet.GetFirstHediffOfDef(readyDef) as Hediff_ReadyToBirth;

				// The as-cast yields null if the hediff is missing or is not a
				// Hediff_ReadyToBirth; in that case the job ends as Errored and no birth happens.
				// Otherwise the birth uses the stored father and xenotype, and the colonist gets
				// 250 XP.
				if (readyHediff == null) { actor.jobs.EndCurrentJob(JobCondition.Errored); return; }

				// Perform the birth with father's xenotype
				Hediff_MechGestation.DoBirth(target, readyHediff.father, readyHediff.xenotype, readyHediff.xenotypeName, readyHediff.iconDef, readyHediff.GetWombTierExtension(), readyHediff);

				// Gain XP for the extractor
				actor.skills?.Learn(SkillDefOf.Intellectual, 250f, false);
			};
			apply.defaultCompleteMode = ToilCompleteMode.Instant;
			yield return apply;
		}
	}

	/// <summary>
	/// Target A is the mech and target B is a bed; the colonist lies in sleeping slot 0 and the
	/// mech in slot 1.
	/// </summary>
	public class JobDriver_LovinWithMech : JobDriver
	{
		private const TargetIndex MechInd = TargetIndex.A;
		private const TargetIndex BedInd = TargetIndex.B;
		/// <summary>
		/// The bed phase lasts 1800 ticks; if the mech takes more than 3600 ticks to reach its
		/// slot, the job is abandoned.
		/// </summary>
		private const int LovinDurationTicks = 1800;
		private const int MaxWaitTicks = 3600;

		private Pawn Mech => (Pawn)this.job.targetA.Thing;
		private Building_Bed Bed => (Building_Bed)this.job.targetB.Thing;

		public override bool TryMakePreToilReservations(bool errorOnFailed)
		{
			if (!this.pawn.Reserve(Mech, job, 1, 1, null, errorOnFailed))
				return false;
			// Reserves the bed with the maximum number of pawns set to its sleeping-slot count.
			if (!this.pawn.Reserve(Bed, job, Bed.SleepingSlotsCount, 0, null, errorOnFailed))
				return false;
			return true;
		}

		protected override IEnumerable<Toil> MakeNewToils()
		{
			this.FailOnDespawnedNullOrForbidden(MechInd);
			this.FailOnDespawnedNullOrForbidden(BedInd);
			this.FailOn(() => {
				if (Mech == null || Mech.Dead) return true;
				if (Bed == null) return true;
				// At least two slots are needed, because the mech is sent to slot 1.
				if (Bed.SleepingSlotsCount < 2) return true;
				return false;
			});

			Toil sendMech = ToilMaker.MakeToil("SendMechToBed");
			sendMech.initAction = delegate
			{
				// The mech's jobs are stopped and it is given a walking Goto job to slot 1. The
				// job has no expiry and is player-forced, so it is not replaced on the way.
				Mech.jobs.StopAll();
				var mechSlot = Bed.GetSleepingSlotPos(1);
				var gotoJob = JobMaker.MakeJob(JobDefOf.Goto, mechSlot);
				gotoJob.locomotionUrgency = LocomotionUrgency.Walk;
				gotoJob.expiryInterval = -1;
				gotoJob.checkOverrideOnExpire = false;
				gotoJob.playerForced = true;
				Mech.jobs.StartJob(gotoJob, JobCondition.InterruptForced, null, false, true, null, null, false, false, null, false, true, false);
			};
			sendMech.defaultCompleteMode = ToilCompleteMode.Instant;
			yield return sendMech;

			Toil gotoBed = ToilMaker.MakeToil("LovinGotoBed");
			gotoBed.initAction = delegate
			{
				// The colonist walks onto slot 0; PatherArrival finishes this toil on arrival.
				var slot = Bed.GetSleepingSlotPos(0);
				pawn.pather.StartPath(slot, PathEndMode.OnCell);
			};
			gotoBed.defaultCompleteMode = ToilCompleteMode.PatherArrival;
			yield return gotoBed;

			// The counter is a local captured by the lambdas and is reset in initAction, so a
			// restarted wait counts from zero again.
			int waitTicks = 0;
			Toil waitForMech = ToilMaker.MakeToil("WaitForMech");
			// Never means this toil ends only through ReadyForNextToil or EndJobWith in its tick
			// action.
			waitForMech.defaultCompleteMode = ToilCompleteMode.Never;
			waitForMech.initAction = () => { waitTicks = 0; };
			waitForMech.tickAction = delegate
			{
				waitTicks++;
				var secondarySlot = Bed.GetSleepingSlotPos(1);
				// Once the mech stands on slot 1 it is stopped and the job moves on. If it never
				// gets there, the job ends as Incompletable on tick 3601.
				if (Mech.Position == secondarySlot)
				{
					Mech.jobs.StopAll();
					this.ReadyForNextToil();
				}
				else if (waitTicks > MaxWaitTicks)
				{
					this.EndJobWith(JobCondition.Incompletable);
				}
			};
			yield return waitForMech;

			Toil lovin = ToilMaker.MakeToil("LovinAction");
			lovin.defaultCompleteMode = ToilCompleteMode.Delay;
			lovin.defaultDuration = LovinDurationTicks;
			lovin.handlingFacing = true;
			// The mech is given a posture-holding wait of 2000 ticks, which is longer than the
			// 1800-tick toil, so it holds still until the result step.
			lovin.initAction = delegate
			{
				SoundDef lovinSound = SoundDef.Named("Lovin");
				lovinSound?.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map));
				var waitJob = JobMaker.MakeJob(JobDefOf.Wait_MaintainPosture);
				waitJob.expiryInterval = 2000;
				waitJob.checkOverrideOnExpire = false;
				waitJob.playerForced = true;
				Mech.jobs.StartJob(waitJob, JobCondition.InterruptForced, null, false, true, null, null, false, false, null, false, true, false);
			};
			lovin.tickAction = delegate
			{
				// The colonist faces the mech on every tick. Every 120 ticks a heart icon appears
				// halfway between them, 0.5 higher on z, which gives about 15 icons over 1800
				// ticks.
				pawn.rotationTracker.FaceCell(Mech.Position);
				if (pawn.IsHashIntervalTick(120))
				{
					var fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail("Heart");
					if (fleckDef != null)
					{
						Vector3 fleckPos = (pawn.DrawPos + Mech.DrawPos) / 2f;
						fleckPos.z += 0.5f;
						FleckMaker.ThrowMetaIcon(fleckPos.ToIntVec3(), pawn.Map, fleckDef);
					}
				}
			};
			yield return lovin;

			Toil result = ToilMaker.MakeToil("LovinResult");
			result.initAction = delegate
			{
				// Only pawns that have mood thoughts get the memory.
				if (pawn.needs?.mood?.thoughts != null)
				{
					pawn.needs.mood.thoughts.memories.TryGainMemory(MechBabyDefOf.MechBaby_LovinWithMech);
				}

				// A pregnancy is possible only when job.count is 1, the colonist is male, and the
				// mech has a womb, is ovulating and is not pregnant. In that case there is a 75%
				// chance; every other case just reports completion.
				if (this.job.count == 1 &&
					pawn.gender == Gender.Male &&
					MechBabyValidator.HasWomb(Mech) &&
					MechBabyValidator.IsOvulating(Mech) &&
					!MechBabyValidator.IsPregnant(Mech))
				{
					// Roll for fertilization during lovin
					if (Rand.Chance(0.75f))
					{
						var abdomenPart = JobDriver_InstallWomb.FindAbdomenPart(Mech);
						var gestation = (Hediff_MechGestation)HediffMaker.MakeHediff(MechBabyDefOf.MechBaby_Gestation, Mech, abdomenPart);
						// The father is the colonist himself here, whereas insemination uses the
						// sperm's source.
						gestation.SetFather(pawn);
						gestation.SetWombTier(MechBabyJobUtility.GetWombTierExtension(Mech));
						Mech.health.AddHediff(gestation, null, null);

						var ov = Mech.health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Ovulation);
						if (ov != null) Mech.health.RemoveHediff(ov);

						Messages.Message("MechBaby_LovinPregnant".Translate(Mech.LabelShort), Mech, MessageTypeDefOf.PositiveEvent, true);
					}
					else
					{
						Messages.Message("MechBaby_LovinCompleted".Translate(Mech.LabelShort), Mech, MessageTypeDefOf.NeutralEvent, true);
					}
				}
				else
				{
					Messages.Message("MechBaby_LovinCompleted".Translate(Mech.LabelShort), Mech, MessageTypeDefOf.NeutralEvent, true);
				}

				// Clean up mech state so it can work immediately
				Mech.jobs.EndCurrentJob(JobCondition.InterruptForced);
				Mech.jobs.CheckForJobOverride();
			};
			result.defaultCompleteMode = ToilCompleteMode.Instant;
			yield return result;
		}
	}
}

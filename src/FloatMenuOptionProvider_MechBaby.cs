/*
 * Builds the right-click menu entries a selected colonist gets on a valid mech. The mech's hediffs
 * and its womb, ovulation and pregnancy checks decide which entries appear: extracting offspring,
 * installing or removing a womb, injecting seed, and bed intimacy. Each entry is either disabled
 * with a reason appended to its label, or queues an ordered job for the first selected colonist
 * who can reach the mech. Install, inject and bed entries first open a targeter, and the item or
 * double bed the player picks becomes a job target alongside the mech.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace MechBaby
{
	/// <summary>
	/// Float menu options for mech pregnancy-related actions.
	/// </summary>
	public class FloatMenuOptionProvider_MechBaby : FloatMenuOptionProvider
	{
		/// <summary>
		/// The menu is offered whether the colonist is drafted or not, but only when a single pawn
		/// is selected.
		/// </summary>
		protected override bool Drafted => true;
		protected override bool Undrafted => true;
		protected override bool Multiselect => false;

		public override bool Applies(FloatMenuContext context)
		{
			// 선택된 폰 중 하나라도 정착민이 있으면 체크 통과
			return context.ValidSelectedPawns.Any(p => p.IsColonist);
		}

		public override bool TargetPawnValid(Pawn target, FloatMenuContext context)
		{
			return MechBabyValidator.IsValidMech(target);
		}

		public override IEnumerable<FloatMenuOption> GetOptionsFor(Pawn target, FloatMenuContext context)
		{
			if (!MechBabyValidator.IsValidMech(target))
				yield break;

			// The worker is the first selected colonist able to touch the mech; if there is none,
			// no entries appear at all.
			Pawn worker = context.ValidSelectedPawns.FirstOrDefault(p => p.IsColonist && p.CanReach(target, PathEndMode.Touch, Danger.Deadly));
			if (worker == null)
				yield break;

			Pawn overseer = MechanitorUtility.GetOverseer(target);
			// A mech with no overseer yields null here, so every option built below comes out
			// disabled.
			bool isOverseer = overseer == worker;

			// The birth hediff def is looked up without an error, and this branch is skipped if
			// the def is absent; when the mech has the hediff, every other action is hidden.
			HediffDef birthDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_ReadyToBirth");
			if (birthDef != null && target.health.hediffSet.HasHediff(birthDef))
			{
				// 출산 이벤트 처리 가능 옵션
				yield return BuildExtractBabyOption(target, worker, isOverseer);
				yield break;
			}

			// 자궁 설치
			if (!MechBabyValidator.HasWomb(target) && !MechBabyValidator.IsPregnant(target))
			{
				yield return BuildInstallWombOption(target, worker, isOverseer);
			}

			// 자궁 제거
			if (MechBabyValidator.HasWomb(target) && !MechBabyValidator.IsPregnant(target))
			{
				yield return BuildRemoveWombOption(target, worker, isOverseer);
			}

			// 배란 중이면서
			// 아직 잉태하지 않은 상태일 경우
			// 정자 옵션
			if (MechBabyValidator.HasWomb(target) && MechBabyValidator.IsOvulating(target) && !MechBabyValidator.IsPregnant(target))
			{
				yield return BuildInjectSpermOption(target, worker, isOverseer);
			}

			// 아직 임신하지 않았을 때만 유혹 옵션 표시
			if (!MechBabyValidator.IsPregnant(target))
			{
				// The try-for-baby entry is added only when the mech has a womb and the worker is
				// male.
				if (MechBabyValidator.HasWomb(target))
				{
					// 남성 작업자는 임신 시도 옵션도 선택 가능
					if (worker.gender == Gender.Male)
					{
						yield return BuildLovinOption(target, worker, isOverseer, true);
					}
					yield return BuildLovinOption(target, worker, isOverseer, false);
				}
				else
				{
					yield return BuildLovinOption(target, worker, isOverseer, false);
				}
			}
		}

		private FloatMenuOption BuildExtractBabyOption(Pawn mech, Pawn worker, bool isOverseer)
		{
			string label = "MechBaby_MenuExtractBaby".Translate(mech.LabelShort);
			if (!MechBabyValidator.IsDormant(mech))
			{
				// An option with a null action is listed but cannot be chosen, so the reason
				// travels in the label. Dormancy is checked before overseer, so a mech that is not
				// dormant shows only the dormancy note.
				return new FloatMenuOption(label + " (" + "MechBaby_NeedsDormant".Translate() + ")", null);
			}

			if (!isOverseer)
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NotOverseer".Translate() + ")", null);
			}

			return new FloatMenuOption(label, delegate
			{
				Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("MechBaby_ExtractBaby"), mech);
				worker.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
			}, MenuOptionPriority.InitiateSocial, null, mech);
		}

		private FloatMenuOption BuildInstallWombOption(Pawn mech, Pawn worker, bool isOverseer)
		{
			string label = "MechBaby_MenuInstallWomb".Translate(mech.LabelShort);
			if (!MechBabyValidator.IsDormant(mech))
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NeedsDormant".Translate() + ")", null);
			}

			if (!isOverseer)
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NotOverseer".Translate() + ")", null);
			}

			return new FloatMenuOption(label, delegate
			{
				Find.Targeter.BeginTargeting(GetWombItemTargetingParameters(), delegate (LocalTargetInfo targetInfo)
				{
					Thing wombItem = targetInfo.Thing;
					// The menu only checked reach to the mech, so reach to the picked item and a
					// reservation on it are checked here before the job is queued.
					if (!worker.CanReach(wombItem, PathEndMode.ClosestTouch, Danger.Deadly) ||
						!worker.CanReserve(wombItem, 1, 1))
					{
						Messages.Message("MechBaby_CannotReach".Translate(), mech, MessageTypeDefOf.RejectInput);
						return;
					}

					Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("MechBaby_DoInstallWomb"), wombItem, mech);
					// Limits the job to one unit of the targeted stack.
					job.count = 1;
					worker.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
				});
			}, MenuOptionPriority.InitiateSocial, null, mech);
		}

		private FloatMenuOption BuildRemoveWombOption(Pawn mech, Pawn worker, bool isOverseer)
		{
			string label = "MechBaby_MenuRemoveWomb".Translate(mech.LabelShort);
			if (!MechBabyValidator.IsDormant(mech))
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NeedsDormant".Translate() + ")", null);
			}

			if (!isOverseer)
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NotOverseer".Translate() + ")", null);
			}

			return new FloatMenuOption(label, delegate
			{
				Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("MechBaby_DoRemoveWomb"), mech);
				worker.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
			}, MenuOptionPriority.InitiateSocial, null, mech);
		}

		private FloatMenuOption BuildInjectSpermOption(Pawn mech, Pawn worker, bool isOverseer)
		{
			string label = "MechBaby_MenuInjectSperm".Translate(mech.LabelShort);
			// Unlike install, remove and extract, seed injection does not require the mech to be
			// dormant, only that the worker is its overseer.
			if (!isOverseer)
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NotOverseer".Translate() + ")", null);
			}

			return new FloatMenuOption(label, delegate
			{
				Find.Targeter.BeginTargeting(GetSpermItemTargetingParameters(), delegate (LocalTargetInfo targetInfo)
				{
					Thing spermItem = targetInfo.Thing;
					if (!worker.CanReach(spermItem, PathEndMode.ClosestTouch, Danger.Deadly) ||
						!worker.CanReserve(spermItem, 1, 1))
					{
						Messages.Message("MechBaby_CannotReach".Translate(), mech, MessageTypeDefOf.RejectInput);
						return;
					}

					Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("MechBaby_DoInjectSperm"), spermItem, mech);
					job.count = 1;
					worker.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
				});
			}, MenuOptionPriority.InitiateSocial, null, mech);
		}

		/// <summary>
		/// The targeter accepts only items that pass the womb-item check; pawns are excluded.
		/// </summary>
		private static TargetingParameters GetWombItemTargetingParameters()
		{
			var targetingParameters = new TargetingParameters();
			targetingParameters.canTargetItems = true;
			targetingParameters.canTargetPawns = false;
			targetingParameters.mapObjectTargetsMustBeAutoAttackable = false;
			targetingParameters.validator = (TargetInfo target) =>
			{
				return target.HasThing && MechBabyValidator.IsValidWombItem(target.Thing);
			};
			return targetingParameters;
		}

		private FloatMenuOption BuildLovinOption(Pawn mech, Pawn worker, bool isOverseer, bool tryForBaby)
		{
			string labelKey = "MechBaby_MenuLovin";
			if (!tryForBaby)
			{
				// Without the baby flag, the label is the no-baby variant for a mech with a womb
				// and the plain variant otherwise.
				labelKey = MechBabyValidator.HasWomb(mech) ? "MechBaby_MenuLovinNoBaby" : "MechBaby_MenuLovinPlain";
			}
			string label = labelKey.Translate(mech.LabelShort);

			if (!isOverseer)
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NotOverseer".Translate() + ")", null);
			}
			else if (mech.Drafted)
			{
				return new FloatMenuOption(label + " (" + "MechBaby_NeedsCalm".Translate() + ")", null);
			}
			else
			{
				return new FloatMenuOption(label, delegate
				{
					// Double bed 타겟팅, LovinWithMech에 넘김
					Find.Targeter.BeginTargeting(GetDoubleBedTargetingParameters(worker), delegate (LocalTargetInfo targetInfo)
					{
						Building_Bed bed = targetInfo.Thing as Building_Bed;
						if (bed == null) return;

						// The targeter validator accepts any qualifying bed on the map, so reach
						// to the bed cell is checked here.
						if (!worker.CanReach(bed, PathEndMode.OnCell, Danger.Deadly))
						{
							Messages.Message("MechBaby_CannotReach".Translate(), mech, MessageTypeDefOf.RejectInput);
							return;
						}

						Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("MechBaby_LovinWithMech"), mech, bed);
						// The job's count field carries the try-for-baby choice: 1 when trying, 0
						// otherwise.
						job.count = tryForBaby ? 1 : 0;
						worker.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
					});
				}, MenuOptionPriority.InitiateSocial, null, mech);
			}
		}

		private static TargetingParameters GetDoubleBedTargetingParameters(Pawn worker)
		{
			var targetingParameters = new TargetingParameters();
			targetingParameters.canTargetBuildings = true;
			targetingParameters.canTargetItems = false;
			targetingParameters.canTargetPawns = false;
			targetingParameters.mapObjectTargetsMustBeAutoAttackable = false;
			targetingParameters.validator = (TargetInfo target) =>
			{
				if (!target.HasThing) return false;
				Building_Bed bed = target.Thing as Building_Bed;
				if (bed == null) return false;

				// Only a bed with at least two sleeping slots that is not set to medical use can
				// be picked.
				if (bed.SleepingSlotsCount < 2) return false;

				if (bed.Medical) return false;

				return true;
			};
			return targetingParameters;
		}

		/// <summary>
		/// Uses the same item-only targeting as for wombs, filtered by the seed-item check instead.
		/// </summary>
		private static TargetingParameters GetSpermItemTargetingParameters()
		{
			var targetingParameters = new TargetingParameters();
			targetingParameters.canTargetItems = true;
			targetingParameters.canTargetPawns = false;
			targetingParameters.mapObjectTargetsMustBeAutoAttackable = false;
			targetingParameters.validator = (TargetInfo target) =>
			{
				return target.HasThing && MechBabyValidator.IsValidSpermItem(target.Thing);
			};
			return targetingParameters;
		}
	}
}

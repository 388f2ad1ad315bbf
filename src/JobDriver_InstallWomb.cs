/*
 * Job in which an overseer carries a womb item to a mech and tries to fit it. The overseer walks
 * to the item, picks it up, walks to the mech and works for a duration based on work speed. A
 * final instant step rolls an Intellectual-based success chance. On success, it adds the tier's
 * installed-womb hediff to the abdomen or torso, registers the mech with the map's ovulation
 * tracker and consumes one item. On failure, it drops the item.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace MechBaby
{
    /// <summary>
    /// 관리자 pawn이 수행하는 자궁 부착 작업.
    /// 1~3티어 자궁 부착 담당.
    /// </summary>
    public class JobDriver_InstallWomb : JobDriver
    {
        private const TargetIndex WombInd = TargetIndex.A;
        private const TargetIndex MechInd = TargetIndex.B;

        public override bool TryMakePreToilReservations(bool errorOnFailed) {
            // Both the womb item and the mech must be reserved, or the job does not start.
            if (!pawn.Reserve(job.GetTarget(WombInd), job, 1, 1, null, errorOnFailed))
                return false;
            if (!pawn.Reserve(job.GetTarget(MechInd), job, 1, 1, null, errorOnFailed))
                return false;
            return true;
        }

        /// <summary>
        /// 메카/인간형 pawn의 몸에서 부착 가능한 부위를 찾음 (Torso 또는 MechanicalThorax).
        /// </summary>
        private static BodyPartRecord FindTorsoPart(Pawn pawn) {
            // Returns the first body part, in AllParts order, that is a torso or one of the two
            // mechanical thorax defs. If none match, it returns the core part.
            foreach (BodyPartRecord part in pawn.RaceProps.body.AllParts) {
                if (part.def == BodyPartDefOf.Torso) return part;
                if (part.def.defName == "MechanicalThorax") return part; // 메카노이드
                if (part.def.defName == "MechanicalThoraxCanManipulate") return part; // 대형 메카노이드
            }
            // 최종 폴백: Torso가 없으면 코어(Core)에라도 부착
            return pawn.RaceProps.body.corePart;
        }

        /// <summary>
        /// 자궁 전용 복부 부위를 찾음 (없으면 null).
        /// </summary>
        public static BodyPartRecord FindAbdomenPart(Pawn pawn) {
            // Checks the abdomen defNames in the listed order and returns the first one the pawn's
            // body contains. Returns null for a pawn without a body or without any of these parts.
            if (pawn?.RaceProps?.body == null) return null;

            // 자궁 전용 엑스트라 파츠
            string[] biologicalParts = { "MechBaby_Abdomen", "MechBaby_Abdomen_Small", "MechBaby_Abdomen_Medium", "MechBaby_Abdomen_Large", "MechBaby_Abdomen_Huge" };
            foreach (string defName in biologicalParts) {
                var partDef = DefDatabase<BodyPartDef>.GetNamedSilentFail(defName);
                if (partDef != null) {
                    var part = pawn.RaceProps.body.AllParts.FirstOrDefault(p => p.def == partDef);
                    if (part != null) return part;
                }
            }

            return null;
        }

        protected override IEnumerable<Toil> MakeNewToils() {
            this.FailOnDestroyedNullOrForbidden(WombInd);
            this.FailOnDestroyedNullOrForbidden(MechInd);
            this.FailOnDespawnedNullOrForbidden(MechInd);
            // Ends the job if the target stops being a living pawn or already has a womb, so a
            // mech cannot be fitted twice.
            this.FailOn(() => {
                var mech = job.GetTarget(MechInd).Thing as Pawn;
                if (mech == null) return true;
                if (mech.Dead) return true;
                if (MechBabyValidator.HasWomb(mech)) return true; // 이미 부착됨
                return false;
            });

            // 1. 자궁 아이템으로 이동 (forbidden fail)
            yield return Toils_Goto.GotoThing(WombInd, PathEndMode.ClosestTouch)
                .FailOnForbidden(WombInd);

            // 2. 자궁 아이템 집기
            yield return Toils_Haul.StartCarryThing(WombInd, false, true);

            // 3. 대상 메카에게 이동
            yield return Toils_Goto.GotoThing(MechInd, PathEndMode.Touch);

            // 4. 작업 대기 (지성 스킬 사용)
            int workTicks = MechBabyJobUtility.CalculateWorkTicks(pawn);
            // The duration is computed once when the toils are built, from the overseer's work
            // speed at that moment.
            Toil work = Toils_General.WaitWith(MechInd, workTicks, true, true, false, MechInd)
                .WithEffect(EffecterDefOf.MechRepairing, MechInd)
                .PlaySustainerOrSound(SoundDefOf.RepairMech_Touch);
            // Intellectual is set as the active skill while the work is in progress.
            work.activeSkill = () => SkillDefOf.Intellectual;
            yield return work;

            // 5. 성공/실패 판정 + 실제 부착/드랍 수행
            Toil apply = ToilMaker.MakeToil("InstallWombApply");
            apply.initAction = delegate
            {
                Pawn actor = apply.actor;
                Pawn mechTarget = job.GetTarget(MechInd).Pawn;
                Thing carriedWomb = actor.carryTracker.CarriedThing;
                // Reaching this step without a target mech or a carried item ends the job as
                // errored, and nothing is installed.
                if (mechTarget == null || carriedWomb == null)
                {
                    Log.Error("[MechBaby] InstallWomb: 메카 또는 자궁 아이템이 없습니다.");
                    actor.jobs.EndCurrentJob(JobCondition.Errored);
                    return;
                }

                // 지성 기반 성공 확률 판정
                float chance = MechBabyJobUtility.CalculateSuccessChance(actor);
                bool success = Rand.Chance(chance);

                if (success)
                {
                    // 부착 성공: 몸통 찾기
                    BodyPartRecord torso = FindAbdomenPart(mechTarget) ?? FindTorsoPart(mechTarget);
                    if (torso == null)
                    {
                        Log.Error("[MechBaby] " + mechTarget.LabelShort + "의 부착 부위를 찾을 수 없습니다.");
                        actor.jobs.EndCurrentJob(JobCondition.Errored);
                        return;
                    }

                    // 티어에 맞는 WombInstalled HediffDef 선택
                    WombTierExtension wombExt = carriedWomb.def.GetModExtension<WombTierExtension>();
                    int tier = wombExt?.tier ?? 1;
                    HediffDef installedHediff;
                    // Tier 2 and 3 choose their own installed hediffs, and every other tier,
                    // including a missing extension, uses the basic one.
                    switch (tier)
                    {
                        case 2: installedHediff = DefDatabase<HediffDef>.GetNamed("MechBaby_WombInstalled_Bionic"); break;
                        case 3: installedHediff = DefDatabase<HediffDef>.GetNamed("MechBaby_WombInstalled_Archotech"); break;
                        default: installedHediff = MechBabyDefOf.MechBaby_WombInstalled; break;
                    }

                    // 자궁 부착
                    Hediff h = HediffMaker.MakeHediff(installedHediff, mechTarget, torso);
                    mechTarget.health.AddHediff(h);

                    // 맵 배란 추적기에 새 설치 등록
                    MapComponent_MechOvulationTracker tracker = mechTarget.Map?.GetComponent<MapComponent_MechOvulationTracker>();
                    // A mech on no map skips registration.
                    tracker?.RegisterFreshInstall(mechTarget);

                    // 운반 아이템 1개 소모
                    if (carriedWomb.stackCount > 1)
                    {
                        carriedWomb.SplitOff(1).Destroy(DestroyMode.Vanish);
                    }
                    else
                    {
                        actor.carryTracker.innerContainer.Remove(carriedWomb);
                        carriedWomb.Destroy(DestroyMode.Vanish);
                    }

                    // 성공 경험치
                    if (actor.skills != null) actor.skills.Learn(SkillDefOf.Intellectual, 200f, false);
                    Messages.Message("MechBaby_WombInstalledMessage".Translate(mechTarget.LabelShort), mechTarget, MessageTypeDefOf.PositiveEvent);
                }
                else
                {
                    // 부착 실패: 운반 아이템 내려놓기
                    actor.carryTracker.TryDropCarriedThing(actor.Position, ThingPlaceMode.Near, out Thing _);

                    // 실패 경험치 (부족하더라도 조금 획득)
                    if (actor.skills != null) actor.skills.Learn(SkillDefOf.Intellectual, 50f, false);
                    Messages.Message("MechBaby_WombInstallFailed".Translate(mechTarget.LabelShort), mechTarget, MessageTypeDefOf.NeutralEvent);
                }
            };
            // The apply step finishes in the same tick its action runs.
            apply.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return apply;
        }
    }
}

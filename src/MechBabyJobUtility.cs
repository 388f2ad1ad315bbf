/*
 * Shared numbers for womb installation: a success chance from the installer's Intellectual skill,
 * a work duration scaled by global work speed, and a lookup that maps the fitted womb hediff to
 * its item's tier extension.
 */
using RimWorld;
using Verse;

namespace MechBaby
{
    /// <summary>
    /// 자궁 부착 관련 공통 유틸.
    /// JobDriver_InstallWomb에서 참조됨.
    /// </summary>
    public static class MechBabyJobUtility
    {
        /// <summary>
        /// 자궁 부착 기본 작업량 (틱).
        /// </summary>
        public const int BaseWorkTicks = 3600;

        /// <summary>
        /// 지성 스킬 기반 부착 성공 확률 계산.
        /// 지성 0 → 50%, 지성 20 → 100% (선형 보간).
        /// </summary>
        public static float CalculateSuccessChance(Pawn overseer) {
            // A pawn without skills is treated as level 8. For example, level 8 gives 0.5 + 0.4 *
            // 0.5 = 0.7, and level 10 gives 0.75.
            int intellectualLevel = overseer.skills?.GetSkill(SkillDefOf.Intellectual)?.Level ?? 8;
            return 0.5f + (intellectualLevel / 20f) * 0.5f;
        }

        /// <summary>
        /// WorkSpeedGlobal 스탯 기반 소요 틱 계산.
        /// WorkSpeedGlobal이 높을수록 짧아짐.
        /// </summary>
        public static int CalculateWorkTicks(Pawn overseer) {
            // For example, a work speed of 1.5 gives 3600 / 1.5 = 2400 ticks.
            float statValue = overseer.GetStatValue(StatDefOf.WorkSpeedGlobal);
            // The 0.1 floor caps the duration at 36,000 ticks.
            if (statValue < 0.1f) statValue = 0.1f; // 0으로 나누기 방지
            return (int)(BaseWorkTicks / statValue);
        }

        /// <summary>
        /// 메카에 부착된 자궁 Hediff의 티어 Extension 반환.
        /// </summary>
        public static WombTierExtension GetWombTierExtension(Pawn mech) {
            // 메카에 부착된 자궁 Hediff 확인
            Hediff wombHediff = MechBabyValidator.GetAnyWombHediff(mech);
            // A mech with no womb hediff has no tier extension.
            if (wombHediff == null) return null;

            // Hediff에는 직접 Extension이 없으므로, 티어별 ThingDef defName으로 조회
            string expectedDefName;
            // Any womb hediff other than the archotech or bionic defs counts as the artificial
            // womb.
            if (wombHediff.def.defName == "MechBaby_WombInstalled_Archotech") expectedDefName = "MechBaby_ArchotechWombItem";
            else if (wombHediff.def.defName == "MechBaby_WombInstalled_Bionic") expectedDefName = "MechBaby_BionicWombItem";
            else expectedDefName = "MechBaby_ArtificialWombItem";

            return DefDatabase<ThingDef>.GetNamedSilentFail(expectedDefName)?.GetModExtension<WombTierExtension>();
        }
    }
}

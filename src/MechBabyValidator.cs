/*
 * Shared checks on mechs and items: a colony mechanoid, its fitted womb of any tier, ovulation,
 * pregnancy (gestating or ready to give birth), dormancy, and the womb and sperm items.
 */
using RimWorld;
using Verse;

namespace MechBaby;

public static class MechBabyValidator
{
	private static readonly string[] WombHediffNames = { "MechBaby_WombInstalled", "MechBaby_WombInstalled_Bionic", "MechBaby_WombInstalled_Archotech" };

	// 플레이어 진영의 메카노이드 (관리자 여부는 메뉴에서 따로 확인)
	public static bool IsValidMech(Pawn pawn)
	{
		return pawn != null && pawn.Faction == Faction.OfPlayer && pawn.RaceProps.IsMechanoid;
	}

	public static Hediff GetAnyWombHediff(Pawn pawn)
	{
		foreach (string defName in WombHediffNames)
		{
			HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
			Hediff hediff = def == null ? null : pawn.health.hediffSet.GetFirstHediffOfDef(def);
			if (hediff != null) return hediff;
		}
		return null;
	}

	public static bool HasWomb(Pawn pawn)
	{
		return GetAnyWombHediff(pawn) != null;
	}

	// 출산 준비 상태도 임신으로 간주 (배란, 정자 주입, 유혹 임신을 막음)
	public static bool IsPregnant(Pawn pawn)
	{
		HediffDef readyDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_ReadyToBirth");
		return pawn.health.hediffSet.HasHediff(MechBabyDefOf.MechBaby_Gestation) || (readyDef != null && pawn.health.hediffSet.HasHediff(readyDef));
	}

	public static bool IsOvulating(Pawn pawn)
	{
		return pawn.health.hediffSet.HasHediff(MechBabyDefOf.MechBaby_Ovulation);
	}

	// 자가 정지 중인 메카만 휴면 상태
	public static bool IsDormant(Pawn pawn)
	{
		return pawn.CurJobDef == JobDefOf.SelfShutdown;
	}

	public static bool IsValidWombItem(Thing thing)
	{
		return thing?.def.GetModExtension<WombTierExtension>() != null;
	}

	public static bool IsValidSpermItem(Thing thing)
	{
		return thing is HumanSperm;
	}
}

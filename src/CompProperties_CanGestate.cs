/*
 * Holds per-def gestation settings read from a def's mod extension: gestation length, late-stage
 * combat penalty ratio, ovulation cycle and window lengths in days, and three permission flags.
 */
using RimWorld;
using Verse;

namespace MechBaby;

public class CompProperties_CanGestate : DefModExtension
{
	// 임신 기간 (일, 기본: 18일)
	public float gestationDays = 18f;

	// 후기 임신 단계 전투 페널티 비율 (기본 0.3)
	public float combatPenaltyOnLateStage = 0.3f;

	// ── 배란 사이클 설정 ──────────────────────────────────────────────────

	/// <summary>
	/// 배란 주기 (일, 기본: 28일)
	/// </summary>
	public float ovulationCycleDays = 28f;

	/// <summary>
	/// 배란 창 지속 기간 (일, 기본: 5일)
	/// </summary>
	public float ovulationWindowDays = 5f;

	public bool requiresMechanitor = true;

	public bool allowTryForBaby = true;

	public bool allowSpermInjection = true;
}

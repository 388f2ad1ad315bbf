/*
 * Runs the ovulation cycle of every mech fitted with a womb on this map. A cycle starts when the
 * womb is installed; the ovulation window is the last days of each cycle, taken from the race's
 * CompProperties_CanGestate extension or its defaults. The ovulation hediff is added when the
 * window opens and removed when it closes, and never kept while the mech is pregnant or has no
 * womb. The registered mechs and their cycle starts are saved with the map.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace MechBaby;

public class MapComponent_MechOvulationTracker : MapComponent
{
	private static readonly CompProperties_CanGestate DefaultProps = new CompProperties_CanGestate();

	private List<Pawn> mechs = new List<Pawn>();
	private List<int> cycleStartTicks = new List<int>();

	public MapComponent_MechOvulationTracker(Map map) : base(map)
	{
	}

	// 새로 자궁을 부착한 메카: 지금부터 배란 주기 시작
	public void RegisterFreshInstall(Pawn mech)
	{
		ResetMech(mech);
		mechs.Add(mech);
		cycleStartTicks.Add(Find.TickManager.TicksGame);
	}

	// 자궁 제거 후 추적 중지
	public void ResetMech(Pawn mech)
	{
		int index = mechs.IndexOf(mech);
		if (index < 0) return;
		mechs.RemoveAt(index);
		cycleStartTicks.RemoveAt(index);
	}

	public override void MapComponentTick()
	{
		for (int i = 0; i < mechs.Count; i++)
		{
			Pawn mech = mechs[i];
			if (mech == null || mech.Dead) continue;

			CompProperties_CanGestate props = mech.def.GetModExtension<CompProperties_CanGestate>() ?? DefaultProps;
			int cycleTicks = (int)(props.ovulationCycleDays * GenDate.TicksPerDay);
			int windowTicks = (int)(props.ovulationWindowDays * GenDate.TicksPerDay);
			int tickInCycle = (Find.TickManager.TicksGame - cycleStartTicks[i]) % cycleTicks;
			bool inWindow = tickInCycle >= cycleTicks - windowTicks
				&& MechBabyValidator.HasWomb(mech) && !MechBabyValidator.IsPregnant(mech);

			Hediff ovulation = mech.health.hediffSet.GetFirstHediffOfDef(MechBabyDefOf.MechBaby_Ovulation);
			if (inWindow && ovulation == null)
			{
				mech.health.AddHediff(HediffMaker.MakeHediff(MechBabyDefOf.MechBaby_Ovulation, mech));
			}
			else if (!inWindow && ovulation != null)
			{
				mech.health.RemoveHediff(ovulation);
			}
		}
	}

	public override void ExposeData()
	{
		base.ExposeData();
		Scribe_Collections.Look(ref mechs, "mechs", LookMode.Reference);
		Scribe_Collections.Look(ref cycleStartTicks, "cycleStartTicks", LookMode.Value);
	}
}

/*
 * Defs of the mod that the code names directly, bound by name when the game loads the defs.
 */
using RimWorld;
using Verse;

namespace MechBaby;

[DefOf]
public static class MechBabyDefOf
{
	public static HediffDef MechBaby_WombInstalled;
	public static HediffDef MechBaby_Ovulation;
	public static HediffDef MechBaby_Gestation;

	public static ThoughtDef MechBaby_LovinWithMech;
	public static ThoughtDef MechBaby_BirthedByMyMech_Mechanitor;
	public static ThoughtDef MechBaby_BirthedByMech_Colonist;

	public static ThingDef MechBaby_ArtificialWombItem;

	static MechBabyDefOf()
	{
		DefOfHelper.EnsureInitializedInCtor(typeof(MechBabyDefOf));
	}
}

/*
 * Applies every Harmony patch in the assembly once at game startup. The patch defined here makes
 * the social tab visible for a valid mech that has at least one direct relation.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Reflection;
using Verse;
using Verse.AI;

namespace MechBaby;

[StaticConstructorOnStartup]
public static class HarmonyPatches
{
	static HarmonyPatches()
	{
		var harmony = new Harmony("TORVITRO.mechBaby");
		harmony.PatchAll(Assembly.GetExecutingAssembly());
		Log.Message("[MechBaby] Harmony 패치 적용 완료");
	}
}

// ==================== ITab_Pawn_Social visible ====================
// 유효한 기계 폰이 직접 관계를 하나 이상 가지고 있으면
// 사회적 관계 탭이 보이도록 Postfix 패치
[HarmonyPatch(typeof(ITab_Pawn_Social), "IsVisible", MethodType.Getter)]
public static class Patch_ITab_Pawn_Social_IsVisible
{
	private static void Postfix(ITab_Pawn_Social __instance, ref bool __result)
	{
		// The patch only switches a hidden tab on; a tab the game already shows is left as it is.
		if (__result) return;

		try
		{
			// The selected pawn comes from a property fetched by name through reflection; any
			// failure is logged as a warning and leaves the tab hidden.
			var prop = AccessTools.Property(typeof(ITab_Pawn_Social), "SelPawnForSocialInfo");
			Pawn pawn = (Pawn)prop?.GetValue(__instance);
			if (pawn == null) return;

			if (MechBabyValidator.IsValidMech(pawn))
			{
				if (pawn.relations != null && pawn.relations.DirectRelations != null && pawn.relations.DirectRelations.Count > 0)
				{
					__result = true;
				}
			}
		}
		catch (Exception ex)
		{
			Log.Warning("[MechBaby] ITab_Pawn_Social.IsVisible 패치 오류: " + ex.Message);
		}
	}
}

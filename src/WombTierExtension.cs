/*
 * Settings of one womb item tier, read from the item def's mod extension: the tier number, the
 * gestation length in days, and the chances of the newborn's mechanite enhancement, frailty and
 * the four illness severities.
 */
using Verse;

namespace MechBaby;

public class WombTierExtension : DefModExtension
{
	public int tier = 1;

	public float gestationDays = 18f;

	public float mechaniteEnhancementChance;

	public float frailtyChance;

	// 질환 심각도별 가중치
	public float illnessMildChance;

	public float illnessCommonChance;

	public float illnessBadChance;

	public float illnessSevereChance;
}

/*
 * Holds a completed pregnancy's birth data after the gestation hediff hands it over. The fields
 * are saved with the game. Only the tier number is kept, and GetWombTierExtension turns it back
 * into the matching womb item's tier extension whenever it is needed.
 */
using RimWorld;
using Verse;
using UnityEngine;

namespace MechBaby
{
    /// <summary>
    /// 출산 준비 완료 상태.
    /// 임신 진행도가 100%에 도달하면 Hediff_MechGestation에서 이 Hediff로 전환.
    /// 출산에 필요한 정보를 보유함.
    /// </summary>
    public class Hediff_ReadyToBirth : HediffWithComps
    {
        public Pawn father;
        public XenotypeDef xenotype;
        public string xenotypeName;
        public XenotypeIconDef iconDef;
        public int wombTier = 1;

        public override void ExposeData() {
            base.ExposeData();
            Scribe_References.Look(ref father, "father");
            Scribe_Defs.Look(ref xenotype, "xenotype");
            Scribe_Values.Look(ref xenotypeName, "xenotypeName");
            Scribe_Defs.Look(ref iconDef, "iconDef");
            Scribe_Values.Look(ref wombTier, "wombTier", 1);
        }

        /// <summary>
        /// 임신 중이던 Hediff에서 출산 준비 상태로 데이터 이전.
        /// </summary>
        public void TransferFrom(Hediff_MechGestation src) {
            // A null source leaves every field at its default, including tier 1.
            if (src == null) return;
            father = src.father;
            xenotype = src.xenotype;
            xenotypeName = src.xenotypeName;
            iconDef = src.iconDef;
            // The tier extension object is not copied, only its number. GetWombTierExtension
            // rebuilds the extension from that number.
            wombTier = src.wombTier;
        }

        /// <summary>
        /// 현재 자궁 티어 Extension 반환.
        /// </summary>
        public WombTierExtension GetWombTierExtension() {
            string wombThingDefName;
            // Tier 2 maps to the bionic item and tier 3 to the archotech item. Tier 1 and any
            // other value map to the artificial womb item. The result is null if the item def or
            // its extension is missing.
            switch (wombTier)
            {
                case 2: wombThingDefName = "MechBaby_BionicWombItem"; break;
                case 3: wombThingDefName = "MechBaby_ArchotechWombItem"; break;
                default: wombThingDefName = "MechBaby_ArtificialWombItem"; break;
            }
            return DefDatabase<ThingDef>.GetNamedSilentFail(wombThingDefName)?.GetModExtension<WombTierExtension>();
        }
    }
}

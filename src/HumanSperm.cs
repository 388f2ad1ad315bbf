/*
 * Item for sperm that remembers its donor and a gene set, both saved with the game, and shows the
 * donor's name in its label.
 */
using RimWorld;
using Verse;

namespace MechBaby
{
    /// <summary>
    /// 인간형 종족을 모체로 하는 정자 아이템.
    /// 제공자와 유전자 세트를 보존함.
    /// </summary>
    public class HumanSperm : ThingWithComps
    {
        public Pawn sourcePawn;
        public GeneSet geneSet;
        public override string LabelNoCount
        {
            get
            {
                // With a donor, the label is the def label followed by the donor's short label in
                // parentheses. Otherwise the normal label is used.
                if (sourcePawn != null)
                    return def.label + " (" + sourcePawn.LabelShort + ")";
                return base.LabelNoCount;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref sourcePawn, "sourcePawn");
            // The gene set is saved deep, as its own data, while the donor is saved only as a
            // reference.
            Scribe_Deep.Look(ref geneSet, "geneSet");
        }
    }
}

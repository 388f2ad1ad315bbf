/*
 * A health condition that records a list of linked pawns, saved by reference, with each pawn added
 * at most once and shown in the condition's bracketed label and description.
 */
using RimWorld;
using System.Collections.Generic;
using System.Text;
using Verse;
using System.Linq;

namespace MechBaby;

/// <summary>
/// 복수의 Pawn을 참조할 수 있도록 수정된 Hediff
/// </summary>
public class Hediff_LinkedPawn : HediffWithComps
{
	public List<Pawn> linkedPawns = new List<Pawn>();

	public override void ExposeData()
	{
		base.ExposeData();
		Scribe_Collections.Look(ref linkedPawns, "linkedPawns", LookMode.Reference);
		// After loading, a missing list is replaced with an empty one, so later adds and reads
		// need no null check.
		if (Scribe.mode == LoadSaveMode.PostLoadInit && linkedPawns == null)
		{
			linkedPawns = new List<Pawn>();
		}
	}

	public void AddLinkedPawn(Pawn pawn)
	{
		if (pawn != null && !linkedPawns.Contains(pawn))
		{
			linkedPawns.Add(pawn);
		}
	}

	public override string LabelInBrackets
	{
		get
		{
			// Null and destroyed pawns are dropped: two valid pawns A and B show as "A, B", one
			// shows its short label, and none falls back to the base text.
			if (linkedPawns == null || linkedPawns.Count == 0)
				return base.LabelInBrackets;

			// null이거나 파괴된 Pawn은 제외
			List<Pawn> validPawns = linkedPawns
				.Where(p => p != null && !p.Destroyed)
				.ToList();

			if (validPawns.Count == 0)
				return base.LabelInBrackets;

			if (validPawns.Count == 1)
				return validPawns[0].LabelShort;

			return string.Join(", ", validPawns.Select(p => p.LabelShort));
		}
	}

	public override string Description
	{
		get
		{
			StringBuilder sb = new StringBuilder(base.Description);
			if (linkedPawns != null && linkedPawns.Any())
			{
				sb.AppendLine();
				sb.AppendLine();
				// Only null entries are skipped here, so destroyed pawns still get a bullet line
				// after the two line breaks.
				foreach (var pawn in linkedPawns.Where(p => p != null))
				{
					sb.AppendLine("• " + pawn.LabelCap);
				}
			}
			return sb.ToString();
		}
	}
}

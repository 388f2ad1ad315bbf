// Stand-in of the game's job system (see README.md): a job's driver runs its toils in order, one tick at a
// time, with fail conditions checked each tick. No pathing: a pawn sent somewhere arrives at once.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI
{
	public enum TargetIndex { None, A, B, C }
	public enum PathEndMode { None, OnCell, Touch, ClosestTouch }
	public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }
	public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, Errored }
	public enum JobTag { NoTag, Misc }
	public enum LocomotionUrgency { None, Amble, Walk, Jog, Sprint }

	public class JobDef : Def
	{
		public Type driverClass;
		public string reportString;
	}

	public class ReservationLayerDef : Def
	{
	}

	public class Job
	{
		public JobDef def;
		public LocalTargetInfo targetA, targetB;
		public int count = -1;
		public LocomotionUrgency locomotionUrgency;
		public int expiryInterval = -1;
		public bool checkOverrideOnExpire;
		public bool playerForced;

		public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;

		public void SetTarget(TargetIndex ind, LocalTargetInfo target)
		{
			if (ind == TargetIndex.A) targetA = target;
			else targetB = target;
		}
	}

	public static class JobMaker
	{
		public static Job MakeJob(JobDef def, LocalTargetInfo targetA = default, LocalTargetInfo targetB = default) =>
			new Job { def = def, targetA = targetA, targetB = targetB };
	}

	public interface IJobEndable
	{
		void AddEndCondition(Func<JobCondition> condition);
	}

	public class Toil : IJobEndable
	{
		public string debugName;
		public Pawn actor;
		public Action initAction;
		public Action tickAction;
		public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
		public int defaultDuration;
		public Func<SkillDef> activeSkill;
		public bool handlingFacing;
		internal readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();

		public void AddEndCondition(Func<JobCondition> condition) => endConditions.Add(condition);
	}

	public static class ToilMaker
	{
		public static Toil MakeToil(string debugName) => new Toil { debugName = debugName };
	}

	public abstract class JobDriver : IJobEndable
	{
		public Pawn pawn;
		public Job job;
		private List<Toil> toils;
		private int curToilIndex = -1;
		private int ticksLeftThisToil;
		private bool ended;
		private readonly List<Func<JobCondition>> globalEndConditions = new List<Func<JobCondition>>();

		public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
		public void AddEndCondition(Func<JobCondition> condition) => globalEndConditions.Add(condition);

		public abstract bool TryMakePreToilReservations(bool errorOnFailed);
		protected abstract IEnumerable<Toil> MakeNewToils();

		internal void Start()
		{
			toils = MakeNewToils().ToList();
			ReadyForNextToil();
		}

		/// <summary>Starts the next toil: its init action runs, and an instant toil hands on to the next one at once.</summary>
		public void ReadyForNextToil()
		{
			while (!ended)
			{
				curToilIndex++;
				Toil toil = CurToil;
				if (toil == null)
				{
					EndJobWith(JobCondition.Succeeded);
					return;
				}
				toil.actor = pawn;
				ticksLeftThisToil = toil.defaultDuration;
				toil.initAction?.Invoke();
				if (ended || CurToil != toil) return;
				// A PatherArrival toil hands on at once, like an instant one, because StartPath
				// has already put the pawn in place. In the game such a toil waits until the
				// pawn's path ends, which can take many ticks.
				if (toil.defaultCompleteMode != ToilCompleteMode.Instant && toil.defaultCompleteMode != ToilCompleteMode.PatherArrival) return;
			}
		}

		internal void DriverTick()
		{
			Toil toil = CurToil;
			foreach (var cond in globalEndConditions.Concat(toil.endConditions))
			{
				JobCondition c = cond();
				if (c != JobCondition.Ongoing)
				{
					EndJobWith(c);
					return;
				}
			}
			toil.tickAction?.Invoke();
			if (ended || CurToil != toil) return;
			if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
		}

		public void EndJobWith(JobCondition condition)
		{
			if (ended) return;
			ended = true;
			pawn.jobs.JobEnded(this, condition);
		}
	}

	public class Pawn_JobTracker
	{
		private readonly Pawn pawn;
		public Job curJob;
		public JobDriver curDriver;
		public JobCondition lastJobEndCondition;

		public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

		public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc)
		{
			job.playerForced = true;
			StartJob(job, JobCondition.InterruptForced);
			return curJob == job;
		}

		public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, object jobGiver = null, bool resumeCurJobAfterwards = false,
			bool cancelBusyStances = true, object thinkTree = null, JobTag? tag = null, bool fromQueue = false, bool canReturnCurJobToPool = false,
			bool? keepCarryingThingOverride = null, bool continueSleeping = false, bool addToJobsThisTick = true, bool preToilReservationsCanFail = false)
		{
			EndCurrentJob(lastJobEndCondition);
			var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
			driver.pawn = pawn;
			driver.job = newJob;
			if (!driver.TryMakePreToilReservations(!preToilReservationsCanFail))
			{
				pawn.Map?.reservationManager.ReleaseClaimedBy(pawn, newJob);
				return;
			}
			curJob = newJob;
			curDriver = driver;
			driver.Start();
		}

		/// <summary>
		/// startNewJob is ignored, so the pawn is left with no job. In the game, a true value makes
		/// the pawn look for a new job at once.
		/// </summary>
		public void EndCurrentJob(JobCondition condition, bool startNewJob = true) => curDriver?.EndJobWith(condition);

		internal void JobEnded(JobDriver driver, JobCondition condition)
		{
			if (curDriver != driver) return;
			lastJobEndCondition = condition;
			pawn.Map?.reservationManager.ReleaseClaimedBy(pawn, curJob);
			curJob = null;
			curDriver = null;
		}

		public void StopAll() => EndCurrentJob(JobCondition.InterruptForced);

		/// <summary>No AI in the stand-in: nothing overrides the current job.</summary>
		public void CheckForJobOverride()
		{
		}

		public void JobTrackerTick() => curDriver?.DriverTick();
	}

	public class Pawn_PathFollower
	{
		private readonly Pawn pawn;
		public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }

		/// <summary>No pathing: the pawn stands at its destination at once.</summary>
		public void StartPath(LocalTargetInfo dest, PathEndMode peMode) => pawn.Position = dest.Cell;
	}

	public class Pawn_CarryTracker
	{
		private readonly Pawn pawn;
		public ThingOwner innerContainer = new ThingOwner();
		public Pawn_CarryTracker(Pawn pawn) { this.pawn = pawn; }
		public Thing CarriedThing => innerContainer.Things.FirstOrDefault();

		public Thing TryStartCarry(Thing thing, int count)
		{
			Thing carried = thing.SplitOff(count);
			innerContainer.TryAdd(carried);
			return carried;
		}

		public bool TryDropCarriedThing(IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing)
		{
			resultingThing = CarriedThing;
			if (resultingThing == null) return false;
			innerContainer.Remove(resultingThing);
			return GenPlace.TryPlaceThing(resultingThing, dropLoc, pawn.Map, mode);
		}
	}

	public class Pawn_RotationTracker
	{
		public IntVec3 facing;
		public void FaceCell(IntVec3 c) => facing = c;
	}

	/// <summary>Claims on things, held by a pawn for a job until the job ends.</summary>
	public class ReservationManager
	{
		private readonly List<(Pawn claimant, Job job, Thing target)> reservations = new List<(Pawn, Job, Thing)>();

		/// <summary>
		/// Only targets that hold a thing are tracked, and stackCount is not weighed, so a cell
		/// target always passes. In the game, cells can be reserved too.
		/// </summary>
		public bool CanReserve(Pawn claimant, LocalTargetInfo target, int maxPawns) =>
			!target.HasThing || reservations.Count(r => r.target == target.Thing && r.claimant != claimant) < maxPawns;

		public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns)
		{
			if (!CanReserve(claimant, target, maxPawns)) return false;
			if (target.HasThing) reservations.Add((claimant, job, target.Thing));
			return true;
		}

		public void ReleaseClaimedBy(Pawn claimant, Job job) => reservations.RemoveAll(r => r.claimant == claimant && r.job == job);
	}

	public static class ReservationUtility
	{
		public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1) =>
			p.Map != null && p.Map.reservationManager.CanReserve(p, target, maxPawns);

		public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
		{
			bool ok = p.Map != null && p.Map.reservationManager.Reserve(p, job, target, maxPawns);
			if (!ok && errorOnFailed) Log.Error(p.LabelShort + " could not reserve " + target.Thing?.LabelShort);
			return ok;
		}
	}

	public static class ReachabilityUtility
	{
		/// <summary>One walkable map with no walls: a spawned thing is reachable from a pawn on the same map.</summary>
		public static bool CanReach(this Pawn p, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
			p.Spawned && (!dest.HasThing || dest.Thing.Map == p.Map);
	}

	public static class ToilFailConditions
	{
		public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
		{
			f.AddEndCondition(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);
			return f;
		}

		private static Thing Target(IJobEndable f, TargetIndex ind) =>
			(f is JobDriver d ? d.job : ((Toil)f).actor.CurJob).GetTarget(ind).Thing;

		/// <summary>
		/// Neither this method nor the next checks whether the target is forbidden. The game's
		/// versions also fail on a target that is forbidden to the pawn.
		/// </summary>
		public static T FailOnDestroyedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable =>
			f.FailOn(() => Target(f, ind) is not Thing t || t.Destroyed);

		public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable =>
			f.FailOn(() => Target(f, ind) is not Thing t || !t.Spawned);

		/// <summary>The stand-in has no forbidden things, so this adds no condition.</summary>
		public static T FailOnForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable => f;
	}

	public static class ToilEffects
	{
		/// <summary>
		/// Both return the toil unchanged and add no effecter or sound, where the game attaches
		/// them to the toil.
		/// </summary>
		public static Toil WithEffect(this Toil toil, EffecterDef effectDef, TargetIndex ind) => toil;
		public static Toil PlaySustainerOrSound(this Toil toil, SoundDef soundDef) => toil;
	}

	public static class Toils_Goto
	{
		public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
		{
			Toil toil = ToilMaker.MakeToil("GotoThing");
			toil.initAction = () => toil.actor.pather.StartPath(toil.actor.CurJob.GetTarget(ind), peMode);
			toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
			return toil;
		}
	}

	public static class Toils_Haul
	{
		public static Toil StartCarryThing(TargetIndex haulableInd, bool putRemainderInQueue = false, bool subtractNumTakenFromJobCount = false)
		{
			Toil toil = ToilMaker.MakeToil("StartCarryThing");
			toil.initAction = () =>
			{
				Job job = toil.actor.CurJob;
				Thing thing = job.GetTarget(haulableInd).Thing;
				int count = job.count > 0 ? Math.Min(job.count, thing.stackCount) : thing.stackCount;
				job.SetTarget(haulableInd, toil.actor.carryTracker.TryStartCarry(thing, count));
				if (subtractNumTakenFromJobCount) job.count -= count;
			};
			return toil;
		}
	}

	public static class Toils_General
	{
		public static Toil WaitWith(TargetIndex targetInd, int ticks, bool useProgressBar = false, bool maintainPosture = false, bool maintainSleep = false, TargetIndex face = TargetIndex.None)
		{
			// targetInd, useProgressBar and face are ignored, so no progress bar shows and the
			// pawn does not turn to the target, unlike the game.
			Toil toil = ToilMaker.MakeToil("WaitWith");
			toil.defaultCompleteMode = ToilCompleteMode.Delay;
			toil.defaultDuration = ticks;
			return toil;
		}
	}

	/// <summary>The stand-in's driver for the game's Goto job: the pawn walks (at once) to target A.</summary>
	public class JobDriver_Goto : JobDriver
	{
		public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

		protected override IEnumerable<Toil> MakeNewToils()
		{
			Toil toil = ToilMaker.MakeToil("Goto");
			toil.initAction = () => pawn.pather.StartPath(job.targetA, PathEndMode.OnCell);
			yield return toil;
		}
	}

	/// <summary>The stand-in's driver for the game's waiting jobs: waits out the job's expiry, or until stopped when it has none.</summary>
	public class JobDriver_Wait : JobDriver
	{
		public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

		protected override IEnumerable<Toil> MakeNewToils()
		{
			Toil toil = ToilMaker.MakeToil("Wait");
			toil.defaultCompleteMode = job.expiryInterval > 0 ? ToilCompleteMode.Delay : ToilCompleteMode.Never;
			toil.defaultDuration = job.expiryInterval;
			yield return toil;
		}
	}
}

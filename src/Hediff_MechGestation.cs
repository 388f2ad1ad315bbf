/*
 * Tracks a mechanoid's pregnancy as a hediff that keeps the father and his xenotype data, counts
 * gestation time through ageTicks and mirrors the progress into Severity. When progress reaches 1
 * on a spawned pawn, the hediff hands its data to a ready-to-birth hediff and removes itself. If
 * that def is missing, it calls the static DoBirth directly instead. DoBirth takes all its inputs
 * as parameters so that other callers can use it. It generates the newborn, links parents and
 * child through hediffs and relations, applies womb-tier effects, spawns the baby, gives mood
 * memories and removes the given hediff.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace MechBaby
{
    /// <summary>
    /// 메카 임신 진행 상태.
    /// 아버지의 유전형 정보를 보존해 출산 시 새 Pawn에 전달함.
    /// Severity 0→1 진행 → 100% 도달 시 출산 준비 상태(Hediff_ReadyToBirth)로 전환.
    /// </summary>
    public class Hediff_MechGestation : HediffWithComps
    {
        /// <summary>
        /// Set through SetFather, which also copies the father's xenotype, xenotype name and icon
        /// in the same call.
        /// </summary>
        public Pawn father;
        public XenotypeDef xenotype;
        public string xenotypeName;
        public XenotypeIconDef iconDef;
        /// <summary>
        /// Tier settings of the fitted womb. When it is null, gestation length comes from the
        /// race's CompProperties_CanGestate extension, or 18 days if the race has none.
        /// </summary>
        public WombTierExtension wombTierExt;
        /// <summary>
        /// Plain tier number: 1 when no extension is given. This is what TransferFrom copies to the
        /// ready-to-birth hediff.
        /// </summary>
        public int wombTier = 1;

        public override void ExposeData() {
            base.ExposeData();
            Scribe_References.Look(ref father, "father");
            Scribe_Defs.Look(ref xenotype, "xenotype");
            Scribe_Values.Look(ref xenotypeName, "xenotypeName");
            Scribe_Defs.Look(ref iconDef, "iconDef");
            Scribe_Values.Look(ref wombTier, "wombTier", 1);
            // Only the tier number is saved, so the fitted womb's extension is looked up again.
            if (Scribe.mode == LoadSaveMode.PostLoadInit) wombTierExt = MechBabyJobUtility.GetWombTierExtension(pawn);
        }

        private CompProperties_CanGestate GestationProps
            => pawn.def.GetModExtension<CompProperties_CanGestate>();

        /// <summary>
        /// The womb extension takes priority over the race extension. For example, 18 days gives 18
        /// * 60000 = 1,080,000 ticks in GestationTicks.
        /// </summary>
        private float GestationDays => (wombTierExt != null)
            ? wombTierExt.gestationDays
            : (GestationProps?.gestationDays ?? 18f);

        private int GestationTicks => (int)(GestationDays * GenDate.TicksPerDay);

        /// <summary>
        /// Fraction of gestation elapsed, clamped to 0..1. With 1,080,000 gestation ticks and
        /// ageTicks 540,000, the result is 0.5. A zero or negative length yields 0 so the division
        /// never happens.
        /// </summary>
        private float Progress
        {
            get
            {
                if (GestationTicks <= 0) return 0f;
                return Mathf.Clamp01((float)ageTicks / GestationTicks);
            }
        }

        public override void Tick() {
            base.Tick();

            // 진행도 계산
            float progress = Progress;
            // Severity가 진행도보다 앞서 있으면 ageTicks를 Severity에 맞춤
            if (this.Severity > progress + 0.01f) {
                // Severity set elsewhere to more than one percent ahead of elapsed time moves the
                // clock forward to match. For example, Severity 0.5 sets ageTicks to 540,000 on an
                // 18-day pregnancy, so later ticks continue from there instead of pulling Severity
                // back.
                ageTicks = (int)(this.Severity * GestationTicks);
                progress = Progress;
            }
            // The 0.001 floor means a pregnancy that has just started never shows zero severity.
            this.Severity = Mathf.Max(0.001f, progress);

            // 출산일 도달 시 출산 준비 상태로 전환
            if (progress >= 1f && pawn.Spawned) {
                // The transition waits until the pawn is spawned. A completed pregnancy on an
                // unspawned pawn keeps ticking at progress 1 until it is spawned.
                TransitionToReadyToBirth();
            }
        }

        /// <summary>
        /// 임신 완료 시 Hediff_ReadyToBirth로 전환.
        /// </summary>
        private void TransitionToReadyToBirth() {
            // Hediff 교체
            HediffDef readyHediffDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_ReadyToBirth");
            // Without the ready-to-birth def, the mech gives birth immediately, and GiveBirth
            // removes this hediff.
            if (readyHediffDef == null) {
                // 폴백: 기존 방식대로 직접 출산
                GiveBirth();
                return;
            }

            // The ready state goes on the womb's abdomen part. If FindAbdomenPart finds none, the
            // null part means the hediff is added to the whole body.
            BodyPartRecord abdomen = JobDriver_InstallWomb.FindAbdomenPart(pawn);
            Hediff_ReadyToBirth readyHediff = (Hediff_ReadyToBirth)HediffMaker.MakeHediff(readyHediffDef, pawn, abdomen);
            // Data is copied while this hediff is still attached, before it is removed at the end
            // of the method.
            readyHediff.TransferFrom(this);
            pawn.health.AddHediff(readyHediff);
            
            // 플레이어에게 알림
            Messages.Message(
                "MechBaby_ReadyToBirthMessage".Translate(pawn.LabelShort),
                pawn,
                MessageTypeDefOf.PositiveEvent
            );

            // 현재 임신 Hediff 제거
            pawn.health.RemoveHediff(this);
        }

        /// <summary>
        /// A father without genes (or a null father) leaves xenotype fields unchanged, so DoBirth
        /// later falls back to Baseliner.
        /// </summary>
        public void SetFather(Pawn fatherPawn) {
            father = fatherPawn;
            if (fatherPawn?.genes != null) {
                xenotype = fatherPawn.genes.Xenotype;
                xenotypeName = fatherPawn.genes.xenotypeName;
                iconDef = fatherPawn.genes.iconDef;
            }
        }

        /// <summary>
        /// Both the extension and its tier number are stored. A null extension means tier 1 and the
        /// race-based gestation length.
        /// </summary>
        public void SetWombTier(WombTierExtension ext) {
            wombTierExt = ext;
            wombTier = ext?.tier ?? 1;
        }

        /// <summary>
        /// 실제 출산 로직.
        /// </summary>
        /// <param name="mech">출산하는 메카</param>
        /// <param name="father">아기의 아버지</param>
        /// <param name="xenotype">유전형 (또는 null)</param>
        /// <param name="xenotypeName">유전형 이름 (또는 null)</param>
        /// <param name="iconDef">아이콘 (또는 null)</param>
        /// <param name="wombTierExt">자궁 티어 Extension</param>
        /// <param name="hediffToRemove">제거할 Hediff (null체크)</param>
        public static void DoBirth(
            Pawn mech,
            Pawn father,
            XenotypeDef xenotype,
            string xenotypeName,
            XenotypeIconDef iconDef,
            WombTierExtension wombTierExt,
            Hediff hediffToRemove
        ) {
            // 폴백: 유전형이 없으면 기본형
            XenotypeDef finalXeno = xenotype ?? XenotypeDefOf.Baseliner;

            // 아버지의 내생 유전자 목록 수집
            List<GeneDef> endogeneDefs = null;
            // The father's endogenes are passed to the generation request along with the xenotype.
            // With no father or no genes the list stays null.
            if (father?.genes != null) {
                endogeneDefs = new List<GeneDef>();
                foreach (var gene in father.genes.Endogenes) {
                    endogeneDefs.Add(gene.def);
                }
            }

            // The newborn is generated as a colonist in the mech's faction at the Newborn
            // developmental stage, and takes the father's last name when he has a three-part name.
            Pawn baby = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                PawnKindDefOf.Colonist, mech.Faction, PawnGenerationContext.NonPlayer, default(RimWorld.Planet.PlanetTile?),
                true, false, true, false, false, 0f, false, true, false, false, true, false, false, false, false,
                0f, 0f, null, 1f, null, null, null, null,
                null, null, null, null,
                (father?.Name as NameTriple)?.Last, null, null, null,
                false, false, false, false,
                null, endogeneDefs, finalXeno, null, null, 0f,
                DevelopmentalStage.Newborn, null, null, null,
                false, false, false, -1, 0, false
            ));

            // A custom xenotype has no def, so the baby takes its stored name and icon.
            if (xenotypeName != null) {
                baby.genes.xenotypeName = xenotypeName;
                baby.genes.iconDef = iconDef;
            }

            // 부모 - 아기 인연 고정 (Parent 역할 텍스트 표시용)
            if (father != null) {
                // Only the father is added as a Parent relation. The mech's link to the child is
                // carried by the hediffs below.
                baby.relations.AddDirectRelation(PawnRelationDefOf.Parent, father);
            }

            // Hediff_BornFromMech 부착 (부모 - 자식 간 연결)
            HediffDef bornFromMechDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_BornFromMech");
            // The baby's hediff points back to the mech. It is skipped silently if the def does
            // not exist.
            if (bornFromMechDef != null) {
                Hediff_LinkedPawn bornHediff = (Hediff_LinkedPawn)HediffMaker.MakeHediff(bornFromMechDef, baby);
                bornHediff.AddLinkedPawn(mech);
                baby.health.AddHediff(bornHediff);
            }

            // Hediff_Parent 갱신/부착 (자궁 측)
            HediffDef parentHediffDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_Parent");
            if (parentHediffDef != null) {
                // A mech that has given birth before already has the parent hediff, so each new
                // baby is added to that same hediff's links instead of adding a second one.
                var existingHediff = mech.health.hediffSet.GetFirstHediffOfDef(parentHediffDef);
                if (existingHediff is Hediff_LinkedPawn existingParent)
                {
                    existingParent.AddLinkedPawn(baby);
                }
                else
                {
                    var abdomen = JobDriver_InstallWomb.FindAbdomenPart(mech);
                    var newParent = (Hediff_LinkedPawn)HediffMaker.MakeHediff(parentHediffDef, mech, abdomen);
                    newParent.AddLinkedPawn(baby);
                    mech.health.AddHediff(newParent);
                }
            }

            // 티어 효과 적용 (허약 성향, 기계화 강화, 질환 확률)
            ApplyWombTierEffects(baby, wombTierExt);

            // 지도에 아기 배치
            GenSpawn.Spawn(baby, mech.Position, mech.Map);

            // 아버지 - "내 메카가 나를 낳았습니다" 기억
            if (father?.needs?.mood != null) {
                // The father gets the mechanitor-specific memory only if he has a mood need.
                father.needs.mood.thoughts.memories.TryGainMemory(
                    MechBabyDefOf.MechBaby_BirthedByMyMech_Mechanitor
                );
            }

            // 모든 자유 콜로니스트 - "메카가 아기를 낳았습니다" 기억
            if (mech.Map != null) {
                // Every free colonist spawned on the mech's map except the father gets the
                // colonist memory, so the father receives only one of the two thoughts.
                foreach (var colonist in mech.Map.mapPawns.FreeColonistsSpawned) {
                    if (colonist != father && colonist.needs?.mood != null) {
                        colonist.needs.mood.thoughts.memories.TryGainMemory(
                            MechBabyDefOf.MechBaby_BirthedByMech_Colonist
                        );
                    }
                }
            }

            // 성공 메시지
            Messages.Message(
                "MechBaby_BirthMessage".Translate(mech.LabelShort, baby.LabelShort),
                baby,
                MessageTypeDefOf.PositiveEvent
            );

            // 임신 Hediff 제거
            if (hediffToRemove != null) {
                // Removal comes last, so the hediff that started the birth stays attached until
                // all other steps have run.
                mech.health.RemoveHediff(hediffToRemove);
            }
        }

        /// <summary>
        /// Fallback path used when no ready-to-birth def exists. It passes this hediff's saved data
        /// and removes this hediff.
        /// </summary>
        private void GiveBirth() {
            DoBirth(pawn, father, xenotype, xenotypeName, iconDef, wombTierExt, this);
        }

        /// <summary>
        /// 자궁 티어에 따른 신생아 특성/건강 결과 적용.
        /// 기계화 강화가 발생하면 다른 효과는 적용하지 않음.
        /// </summary>
        public static void ApplyWombTierEffects(Pawn baby, WombTierExtension wombTierExt) {
            // Without a tier extension the baby gets no traits or illnesses. Mechanite enhancement
            // is rolled first. If it succeeds, the method returns early, so frailty and illness
            // are never rolled for that baby.
            if (wombTierExt == null) return;

            // 기계화 강화
            if (wombTierExt.mechaniteEnhancementChance > 0f && Rand.Chance(wombTierExt.mechaniteEnhancementChance)) {
                // Trait, childhood backstory and hediff are each applied only if their def exists.
                // A missing def skips just that part.
                TraitDef enhancedTrait = DefDatabase<TraitDef>.GetNamedSilentFail("MechBaby_MechaniteEnhanced");
                if (enhancedTrait != null && baby.story?.traits != null) {
                    baby.story.traits.GainTrait(new Trait(enhancedTrait, 0, true));
                }

                BackstoryDef enhancedChildhood = DefDatabase<BackstoryDef>.GetNamedSilentFail("MechBaby_Childhood_MechaniteEnhanced");
                if (enhancedChildhood != null && baby.story != null) {
                    baby.story.Childhood = enhancedChildhood;
                }

                HediffDef enhancementDef = DefDatabase<HediffDef>.GetNamedSilentFail("MechBaby_MechaniteEnhancement");
                if (enhancementDef != null) {
                    Hediff enhancement = HediffMaker.MakeHediff(enhancementDef, baby);
                    baby.health.AddHediff(enhancement);
                }
                return;
            }

            // 허약 성향
            if (wombTierExt.frailtyChance > 0f && Rand.Chance(wombTierExt.frailtyChance)) {
                // Wimp is added only if the baby does not already have it. A frailty result does
                // not stop the illness roll below.
                TraitDef wimpTrait = DefDatabase<TraitDef>.GetNamedSilentFail("Wimp");
                if (wimpTrait != null && baby.story?.traits != null && !baby.story.traits.HasTrait(wimpTrait)) {
                    baby.story.traits.GainTrait(new Trait(wimpTrait, 0, true));
                }
            }

            // 질환 확률
            float totalChance = wombTierExt.illnessMildChance + wombTierExt.illnessCommonChance
                + wombTierExt.illnessBadChance + wombTierExt.illnessSevereChance;
            // The four illness chances act as relative weights, not absolute odds. Whenever their
            // sum is above zero, one severity is always chosen.
            if (totalChance <= 0f) return;

            float roll = Rand.Value;
            // Cumulative thresholds over the normalized weights. For example, with mild 0.1,
            // common 0.1, bad 0.05 and severe 0.05 the total is 0.3. The bounds are about 0.333,
            // 0.667 and 0.833, so a roll of 0.7 gives "bad" and 0.9 gives "severe".
            float cumulative = wombTierExt.illnessMildChance / totalChance;
            string severity;
            if (roll < cumulative) {
                severity = "mild";
            } else {
                cumulative += wombTierExt.illnessCommonChance / totalChance;
                if (roll < cumulative) {
                    severity = "common";
                } else {
                    cumulative += wombTierExt.illnessBadChance / totalChance;
                    severity = roll < cumulative ? "bad" : "severe";
                }
            }

            // Each severity maps to a fixed list of candidate hediff defNames. Any severity other
            // than the first three uses the last list.
            string[] candidates;
            switch (severity) {
                case "mild": candidates = new[] { "BadBack", "Cataract" }; break;
                case "common": candidates = new[] { "BadBack", "Cataract", "Asthma", "Frail" }; break;
                case "bad": candidates = new[] { "HeartArteryBlockage", "Asthma", "Carcinoma" }; break;
                default: candidates = new[] { "Carcinoma", "HeartArteryBlockage", "Dementia" }; break;
            }

            // Candidates whose defs are not loaded are dropped. If none remain, the baby gets no
            // illness.
            var availableDefs = new List<HediffDef>();
            foreach (string defName in candidates) {
                HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
                if (def != null) availableDefs.Add(def);
            }
            if (availableDefs.Count == 0) return;

            // One of the available defs is chosen uniformly at random.
            HediffDef chosen = availableDefs.RandomElement();
            // A failure while creating or adding the illness is logged as a warning, so the birth
            // itself still completes.
            try {
                Hediff illness = HediffMaker.MakeHediff(chosen, baby);
                baby.health.AddHediff(illness);
            } catch (Exception ex) {
                Log.Warning("[MechBaby] 신생아 질환 적용 실패 (" + chosen.defName + "): " + ex.Message);
            }
        }

        public override string LabelInBrackets
        {
            get
            {
                // Days left are rounded up from the remaining fraction. For 18 days at Severity
                // 0.5 this gives 9, and at Severity 0.95 it gives ceil(0.9) = 1.
                int daysLeft = Mathf.CeilToInt((1f - this.Severity) * GestationDays);
                return "MechBaby_DaysRemaining".Translate(daysLeft);
            }
        }

        public override string TipStringExtra
        {
            get
            {
                string text = base.TipStringExtra;
                // The father's short label is appended to the base tooltip only when a father is
                // set.
                if (father != null) {
                    text += "\n" + "MechBaby_BiologicalFather".Translate() + ": " + father.LabelShort;
                }
                return text;
            }
        }
    }
}

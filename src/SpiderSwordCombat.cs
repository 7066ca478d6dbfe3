/*
 * Adds the sword's combat rules to the game through Harmony patches. The Apply prefix on
 * DamageWorker_AddInjury scales damage amounts. Its postfix sends each hit that a sword wielder
 * lands to HandleSpiderSwordHit. That handler reads SS_SwordScar on the victim and SS_Wisdom on
 * the attacker, may trigger a slash variant, adds more scar and wisdom, and queues delayed
 * follow-up hits on the game component's scheduler. Damage defs accepted by IsSpecialDamage skip
 * both the scaling and the hit handling. The other patches keep the sword equipped and used as the
 * melee verb, cancel stun, stagger, fire and terrain penalties for pawns passing HasTornButterfly,
 * shrink bleeding at max, and draw fading pawns with reduced alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace SpiderWebSword
{
    public static class SpiderSwordCombat
    {
        /// <summary>
        /// Returns null when the ability may be used, otherwise a localized reason. The checks run
        /// in a fixed order and the first failure wins. The map check must come first because
        /// AlliesForCheonSal dereferences caster.Map.
        /// </summary>
        public static string GetCheonSalDisabledReason(Pawn caster)
        {
            if (caster == null || caster.Map == null)
            {
                return SpiderSwordUtility.TranslateOrFallback("SS_CheonSalDisabledNoMap", "The user is not on a map.");
            }

            if (!SpiderSwordUtility.HasSpiderSword(caster))
            {
                return SpiderSwordUtility.TranslateOrFallback("SS_CheonSalDisabledNoSword", "The Blade of the House of Spiders must be equipped.");
            }

            // Each use adds one SS_Entanglement, so the ability stops working once the stack
            // reaches 9.
            if (SpiderSwordUtility.Stack(caster, SS_DefOf.SS_Entanglement) >= 9)
            {
                return SpiderSwordUtility.TranslateOrFallback("SS_CheonSalDisabledMaxEntanglement", "Entanglement is already at 9.");
            }

            SpiderSwordGameComponent comp = SpiderSwordUtility.GameComp();
            int cooldown = comp.CheonSalCooldownTicksRemaining(caster);
            if (cooldown > 0)
            {
                // The remaining ticks are formatted as a readable period and passed in both the
                // fallback text and as the COOLDOWN argument of the translation.
                string remaining = cooldown.ToStringTicksToPeriod();
                return SpiderSwordUtility.TranslateOrFallback("SS_CheonSalDisabledCooldown", $"Tiansha cooldown: {remaining}", remaining.Named("COOLDOWN"));
            }

            if (!AlliesForCheonSal(caster).Any())
            {
                return SpiderSwordUtility.TranslateOrFallback("SS_CheonSalDisabledNoAlly", "There are no allied human targets.");
            }

            return null;
        }

        /// <summary>
        /// Reuses GetCheonSalDisabledReason as its guard, so RandomElement below only runs once at
        /// least one ally has been found. The steps are: teleport beside the ally, freeze it, add
        /// one entanglement, start a 120-tick fade-and-remove on it and put the caster on a
        /// 150-tick cooldown.
        /// </summary>
        public static void TryCheonSal(Pawn caster)
        {
            string disabledReason = GetCheonSalDisabledReason(caster);
            if (!disabledReason.NullOrEmpty())
            {
                Messages.Message(disabledReason, caster, MessageTypeDefOf.RejectInput, false);
                return;
            }

            Pawn target = AlliesForCheonSal(caster).RandomElement();
            TeleportNear(caster, target.Position);
            caster.rotationTracker?.FaceTarget(target);
            caster.Drawer?.Notify_MeleeAttackOn(target);
            target.pather?.StopDead();
            // Holds the ally in place for 120 ticks, the same span given to StartFadeAndRemove
            // below.
            target.stances?.SetStance(new Stance_Cooldown(120, new LocalTargetInfo(target.Position), null));
            SpiderSwordUtility.ThrowSwordPath(caster, target);
            SpiderSwordUtility.AddStack(caster, SS_DefOf.SS_Entanglement, 1);
            // Runs after the entanglement change so that state depending on the new stack is
            // refreshed.
            SpiderSwordUtility.UpdateTornButterfly(caster);
            SpiderSwordUtility.GameComp().StartFadeAndRemove(target, 120);
            SpiderSwordUtility.GameComp().StartCheonSalCooldown(caster, 150);
        }

        /// <summary>
        /// Entry point from the damage postfix. Hits that deal zero damage, including ones blocked
        /// by the max-butterfly prefix, return here. After the basic transform check, the extra
        /// scar, wisdom and jump hits apply only while HasTornButterfly is true.
        /// </summary>
        public static void HandleSpiderSwordHit(Pawn attacker, Pawn victim, DamageWorker.DamageResult result)
        {
            if (attacker == null || victim == null || result.totalDamageDealt <= 0f)
            {
                return;
            }

            SpiderSwordUtility.EnsurePermanentHediffs(attacker);
            SpiderSwordUtility.UpdateTornButterfly(attacker);

            // Both stacks are read before this hit adds anything. TryBasicAttackTransform
            // therefore tests exact thresholds such as scar 50 against pre-hit values.
            int scarBefore = SpiderSwordUtility.Stack(victim, SS_DefOf.SS_SwordScar);
            int wisdomBefore = SpiderSwordUtility.Stack(attacker, SS_DefOf.SS_Wisdom);
            TryBasicAttackTransform(attacker, victim, scarBefore, wisdomBefore);

            if (!SpiderSwordUtility.HasTornButterfly(attacker))
            {
                return;
            }

            // Each hit adds 3 scar when entanglement is at 9 or more, and 2 otherwise.
            int scarValue = SpiderSwordUtility.Stack(attacker, SS_DefOf.SS_Entanglement) >= 9 ? 3 : 2;
            AddSwordScarAndWisdom(attacker, victim, scarValue, true);

            // Entanglement divided by three gives the number of jumps, capped at 3. For example,
            // entanglement 7 gives 2 jumps at 30 and 60 ticks, and entanglement 9 gives 3 jumps at
            // 30, 60 and 90 ticks.
            int extraJumps = Mathf.Clamp(SpiderSwordUtility.Stack(attacker, SS_DefOf.SS_Entanglement) / 3, 0, 3);
            for (int i = 0; i < extraJumps; i++)
            {
                // The scheduled closure captures this local, so each jump repeats the damage
                // actually dealt by the triggering hit against the same victim.
                float damage = result.totalDamageDealt;
                SpiderSwordUtility.GameComp().Schedule(30 * (i + 1), delegate
                {
                    // Jumps fire later, so either pawn may have died or been destroyed in the
                    // meantime.
                    if (attacker.Destroyed || victim.Destroyed || attacker.Dead || victim.Dead)
                    {
                        return;
                    }

                    DamageWorker.DamageResult jumpResult = ApplyDirectDamage(attacker, victim, damage, SS_DefOf.SS_LinkDamage, true);
                    if (jumpResult.totalDamageDealt > 0f)
                    {
                        SpiderSwordUtility.ThrowSwordPath(attacker, victim);
                        // Entanglement is read again when the jump fires, so the scar amount
                        // reflects the stack at that tick, not at scheduling time.
                        int jumpScarValue = SpiderSwordUtility.Stack(attacker, SS_DefOf.SS_Entanglement) >= 9 ? 3 : 2;
                        AddSwordScarAndWisdom(attacker, victim, jumpScarValue, true);
                    }
                });
            }
        }

        /// <summary>
        /// Null victims and non-positive amounts do nothing. The wisdom gain uses the scar value
        /// from before the addition, and it is halved (rounding up) once that value has reached 50.
        /// For example, scar 52 with amount 3 gives ceil(1.5) = 2 wisdom, while scar 40 gives 3.
        /// </summary>
        public static void AddSwordScarAndWisdom(Pawn attacker, Pawn victim, int amount, bool grantWisdom)
        {
            if (victim == null || amount <= 0)
            {
                return;
            }

            int currentScar = SpiderSwordUtility.Stack(victim, SS_DefOf.SS_SwordScar);
            SpiderSwordUtility.SetStack(victim, SS_DefOf.SS_SwordScar, currentScar + amount);

            if (grantWisdom && attacker != null)
            {
                int gain = currentScar >= 50 ? Mathf.CeilToInt(amount / 2f) : amount;
                SpiderSwordUtility.AddStack(attacker, SS_DefOf.SS_Wisdom, gain);
            }
        }

        /// <summary>
        /// The cases are checked in order and only the first match runs. Scar exactly 50 with
        /// wisdom exactly 70 triggers the link, and scar 50 with wisdom 50–69 triggers the remnant.
        /// Scar 20–40 with wisdom 50 or more triggers SpaceSlash, and scar 0–10 with wisdom 50 or
        /// more triggers the marking strike. Every other combination, such as scar 11–19, 41–49,
        /// above 50, or wisdom below 50, does nothing.
        /// </summary>
        private static void TryBasicAttackTransform(Pawn attacker, Pawn victim, int scar, int wisdom)
        {
            if (scar == 50 && wisdom == 70)
            {
                SpaceSlashLink(attacker, victim);
                return;
            }

            if (scar == 50 && wisdom >= 50 && wisdom < 70)
            {
                SpaceSlashRemnant(attacker);
                return;
            }

            if (scar >= 20 && scar <= 40 && wisdom >= 50)
            {
                SpaceSlash(attacker, victim, scar);
                return;
            }

            if (scar >= 0 && scar <= 10 && wisdom >= 50)
            {
                // Spends 10 wisdom and marks the victim with 15 scar without giving wisdom back.
                // For example, scar 5 and wisdom 55 become scar 20 and wisdom 45.
                SpiderSwordUtility.AddStack(attacker, SS_DefOf.SS_Wisdom, -10);
                AddSwordScarAndWisdom(attacker, victim, 15, false);
                SpiderSwordUtility.ThrowSwordPath(attacker, victim);
            }
        }

        /// <summary>
        /// Damage is scar × 20, so scar 30 deals 600. The start cell is saved before the move so
        /// the drawn slash line runs from the old position to the landing cell.
        /// </summary>
        private static void SpaceSlash(Pawn attacker, Pawn victim, int scar)
        {
            IntVec3 start = attacker.Position;
            DamageWorker.DamageResult result = ApplyDirectDamage(attacker, victim, scar * 20f, SS_DefOf.SS_SpaceSlashDamage, true);
            if (result.totalDamageDealt > 0f)
            {
                SpiderSwordUtility.ThrowSwordPath(attacker, victim);
            }

            IntVec3 dest = CellBehind(attacker, victim);
            MovePawn(attacker, dest);
            attacker.Map.GetComponent<SpiderSwordMapComponent>().AddSlashLine(start, dest);
            // Removes the whole scar hediff instead of lowering its stack.
            RemoveHediff(victim, SS_DefOf.SS_SwordScar);
        }

        /// <summary>
        /// Targets up to three hostiles, nearest first by squared distance. The attacker teleports
        /// beside each one at 12-tick intervals, then holds a 60-tick cooldown stance, and then the
        /// strikes land. With 3 targets, the teleports happen at ticks 12, 24 and 36, the stance at
        /// 36, and the strikes at 96.
        /// </summary>
        private static void SpaceSlashRemnant(Pawn attacker)
        {
            List<Pawn> targets = HostilePawns(attacker)
                .OrderBy(p => p.Position.DistanceToSquared(attacker.Position))
                .Take(3)
                .ToList();

            if (targets.Count == 0)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                Pawn target = targets[i];
                SpiderSwordUtility.GameComp().Schedule(12 * (i + 1), delegate
                {
                    if (!attacker.Destroyed && !attacker.Dead && !target.Destroyed && !target.Dead)
                    {
                        TeleportNear(attacker, target.Position);
                    }
                });
            }

            SpiderSwordUtility.GameComp().Schedule(12 * targets.Count, delegate
            {
                if (!attacker.Destroyed && !attacker.Dead)
                {
                    attacker.pather?.StopDead();
                    attacker.stances?.SetStance(new Stance_Cooldown(60, new LocalTargetInfo(attacker.Position), null));
                }
            });

            SpiderSwordUtility.GameComp().Schedule(12 * targets.Count + 60, delegate
            {
                bool damageDealt = false;
                foreach (Pawn target in targets)
                {
                    if (target.Destroyed || target.Dead)
                    {
                        continue;
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        DamageWorker.DamageResult result = ApplyDirectDamage(attacker, target, 50f, SS_DefOf.SS_SpaceSlashDamage, true);
                        if (result.totalDamageDealt > 0f)
                        {
                            damageDealt = true;
                            SpiderSwordUtility.ThrowSwordPath(attacker, target);
                        }
                    }
                }

                if (damageDealt)
                {
                    // Wisdom 70 is the exact value that, together with scar 50 on a victim,
                    // selects SpaceSlashLink on a later hit.
                    SpiderSwordUtility.SetStack(attacker, SS_DefOf.SS_Wisdom, 70);
                }
            });
        }

        /// <summary>
        /// Takes every hostile within 5 cells (straight-line distance) of the struck victim, which
        /// includes the victim itself when it is hostile. It freezes them with a 180-tick cooldown
        /// stance and strikes once that delay ends.
        /// </summary>
        private static void SpaceSlashLink(Pawn attacker, Pawn victim)
        {
            List<Pawn> targets = HostilePawns(attacker)
                .Where(p => p.Position.DistanceTo(victim.Position) <= 5f)
                .ToList();

            foreach (Pawn target in targets)
            {
                target.pather?.StopDead();
                target.stances?.SetStance(new Stance_Cooldown(180, new LocalTargetInfo(target.Position), null));
            }

            SpiderSwordUtility.GameComp().Schedule(180, delegate
            {
                int killCount = 0;
                foreach (Pawn target in targets)
                {
                    if (target.Destroyed || target.Dead)
                    {
                        continue;
                    }

                    // Ten 350-point armor-ignoring hits on each target still standing.
                    for (int i = 0; i < 10; i++)
                    {
                        DamageWorker.DamageResult result = ApplyDirectDamage(attacker, target, 350f, SS_DefOf.SS_SpaceSlashDamage, true);
                        if (result.totalDamageDealt > 0f)
                        {
                            SpiderSwordUtility.ThrowSwordPath(attacker, target);
                        }
                    }

                    if (target.Dead)
                    {
                        killCount++;
                    }
                }

                // Each kill is worth 5 wisdom, capped at 49 so that no wisdom-50 transform fires
                // straight afterwards. For example, 3 kills give 15 and 12 kills give 49.
                SpiderSwordUtility.SetStack(attacker, SS_DefOf.SS_Wisdom, Mathf.Min(killCount * 5, 49));
            });
        }

        /// <summary>
        /// Lazily filtered, so each Any() or RandomElement call enumerates the spawned pawns again.
        /// Candidates are living, humanlike pawns of the caster's faction, other than the caster,
        /// that are not already fading.
        /// </summary>
        private static IEnumerable<Pawn> AlliesForCheonSal(Pawn caster)
        {
            SpiderSwordGameComponent comp = SpiderSwordUtility.GameComp();
            return caster.Map.mapPawns.AllPawnsSpawned.Where(p =>
                p != caster &&
                !p.Dead &&
                p.Faction == caster.Faction &&
                p.RaceProps.Humanlike &&
                !comp.IsFading(p));
        }

        /// <summary>
        /// Lazy query over spawned pawns. It is empty when the attacker is null or off-map.
        /// </summary>
        private static IEnumerable<Pawn> HostilePawns(Pawn attacker)
        {
            if (attacker?.Map == null)
            {
                return Enumerable.Empty<Pawn>();
            }

            return attacker.Map.mapPawns.AllPawnsSpawned.Where(p => p != attacker && !p.Dead && p.HostileTo(attacker));
        }

        /// <summary>
        /// Builds direct damage with 999 armor penetration, the attacker as instigator and the
        /// sword def as weapon, then delivers it through TakeDamage. Defs whose worker is
        /// DamageWorker_AddInjury therefore pass through the Apply patches below.
        /// </summary>
        private static DamageWorker.DamageResult ApplyDirectDamage(Pawn attacker, Pawn victim, float amount, DamageDef def, bool ignoreArmor)
        {
            DamageInfo info = new DamageInfo(
                def,
                amount,
                999f,
                -1f,
                attacker,
                null,
                SS_DefOf.SS_SpiderWebSword,
                DamageInfo.SourceCategory.ThingOrUnknown,
                null,
                true,
                true);
            info.SetIgnoreArmor(ignoreArmor);
            return victim.TakeDamage(info);
        }

        /// <summary>
        /// Removes only the first hediff of the def, and does nothing if there is none.
        /// </summary>
        private static void RemoveHediff(Pawn pawn, HediffDef def)
        {
            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            if (hediff != null)
            {
                pawn.health.RemoveHediff(hediff);
            }
        }

        /// <summary>
        /// Lands on the best free neighbour of the target cell, or on the target cell itself when
        /// no neighbour is standable.
        /// </summary>
        private static void TeleportNear(Pawn pawn, IntVec3 target)
        {
            MovePawn(pawn, BestAdjacentCell(pawn.Map, target));
        }

        /// <summary>
        /// Invalid destinations are ignored. The path is stopped before moving so the pawn does not
        /// resume a route from its old cell.
        /// </summary>
        private static void MovePawn(Pawn pawn, IntVec3 dest)
        {
            if (pawn == null || pawn.Map == null || !dest.IsValid)
            {
                return;
            }

            pawn.pather?.StopDead();
            pawn.Position = dest;
            pawn.Notify_Teleported(false, true);
        }

        /// <summary>
        /// Picks the cell one step past the victim along the attack direction. For example,
        /// attacker (2,0,5) and victim (5,0,5) give a diff of (3,0,0) and a preferred cell of
        /// (6,0,5). If that cell is off-map or not standable, it falls back to the nearest free
        /// neighbour.
        /// </summary>
        private static IntVec3 CellBehind(Pawn attacker, Pawn victim)
        {
            IntVec3 diff = victim.Position - attacker.Position;
            IntVec3 preferred = victim.Position + new IntVec3(Math.Sign(diff.x), 0, Math.Sign(diff.z));
            if (preferred.InBounds(attacker.Map) && preferred.Standable(attacker.Map))
            {
                return preferred;
            }

            return BestAdjacentCell(attacker.Map, victim.Position);
        }

        /// <summary>
        /// Scans the 8 neighbours. Orthogonal cells have squared distance 1 and diagonal cells 2,
        /// so the first standable orthogonal neighbour in scan order (-x, -z, +z, +x) wins. The
        /// strict comparison keeps the earliest cell on ties, and the center is returned when no
        /// neighbour is usable.
        /// </summary>
        private static IntVec3 BestAdjacentCell(Map map, IntVec3 center)
        {
            IntVec3 best = IntVec3.Invalid;
            float bestDist = float.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0)
                    {
                        continue;
                    }

                    IntVec3 cell = center + new IntVec3(dx, 0, dz);
                    if (!cell.InBounds(map) || !cell.Standable(map))
                    {
                        continue;
                    }

                    float dist = cell.DistanceToSquared(center);
                    if (dist < bestDist)
                    {
                        best = cell;
                        bestDist = dist;
                    }
                }
            }

            return best.IsValid ? best : center;
        }
    }

    [HarmonyPatch(typeof(DamageWorker_AddInjury), "Apply")]
    public static class DamageWorkerApplyPatch
    {
        /// <summary>
        /// Runs in this order. Pawns that pass ShouldIgnoreDamageAtMaxButterfly get an empty result
        /// and the original is skipped. Special defs pass through unscaled. Next, the attacker's
        /// outgoing factor is applied, then the target's incoming factor times (1 + scar × 0.01).
        /// For example, scar 30 with an incoming factor of 1 multiplies damage by 1.3.
        /// </summary>
        public static bool Prefix(ref DamageInfo dinfo, Thing thing, ref DamageWorker.DamageResult __result)
        {
            if (thing is Pawn victim && SpiderSwordUtility.ShouldIgnoreDamageAtMaxButterfly(victim, dinfo))
            {
                __result = new DamageWorker.DamageResult();
                return false;
            }

            if (SpiderSwordUtility.IsSpecialDamage(dinfo.Def))
            {
                return true;
            }

            if (dinfo.Instigator is Pawn attacker)
            {
                float outgoingFactor = SpiderSwordUtility.TornButterflyOutgoingFactor(attacker);
                // The 0.001 tolerance skips SetAmount when the factor is effectively 1.
                if (Math.Abs(outgoingFactor - 1f) > 0.001f)
                {
                    dinfo.SetAmount(dinfo.Amount * outgoingFactor);
                }
            }

            if (thing is Pawn targetPawn)
            {
                float incomingFactor = SpiderSwordUtility.TornButterflyIncomingFactor(targetPawn);
                int scar = SpiderSwordUtility.Stack(targetPawn, SS_DefOf.SS_SwordScar);
                float scarFactor = 1f + scar * 0.01f;
                float finalFactor = incomingFactor * scarFactor;
                if (Math.Abs(finalFactor - 1f) > 0.001f)
                {
                    dinfo.SetAmount(dinfo.Amount * finalFactor);
                }
            }

            return true;
        }

        /// <summary>
        /// Harmony runs this even when the prefix skipped the original. In that case the empty
        /// result has zero damage, so HandleSpiderSwordHit returns at once. Only pawn-on-pawn,
        /// non-special damage from a sword holder is handled.
        /// </summary>
        public static void Postfix(DamageInfo dinfo, Thing thing, DamageWorker.DamageResult __result)
        {
            if (!(thing is Pawn victim) || !(dinfo.Instigator is Pawn attacker) || SpiderSwordUtility.IsSpecialDamage(dinfo.Def))
            {
                return;
            }

            if (!SpiderSwordUtility.HasSpiderSword(attacker))
            {
                return;
            }

            SpiderSwordCombat.HandleSpiderSwordHit(attacker, victim, __result);
        }
    }

    [HarmonyPatch(typeof(Hediff), "get_BleedRate")]
    public static class TornButterflyBleedRatePatch
    {
        /// <summary>
        /// Injury bleeding is cut to one ten-thousandth while HasMaxTornButterfly holds. The scaled
        /// getter below gets the same factor.
        /// </summary>
        public static void Postfix(Hediff __instance, ref float __result)
        {
            if (__instance is Hediff_Injury && SpiderSwordUtility.HasMaxTornButterfly(__instance.pawn))
            {
                __result *= 0.0001f;
            }
        }
    }

    [HarmonyPatch(typeof(Hediff), "get_BleedRateScaled")]
    public static class TornButterflyBleedRateScaledPatch
    {
        public static void Postfix(Hediff __instance, ref float __result)
        {
            if (__instance is Hediff_Injury && SpiderSwordUtility.HasMaxTornButterfly(__instance.pawn))
            {
                __result *= 0.0001f;
            }
        }
    }

    [HarmonyPatch(typeof(Pawn_MeleeVerbs), "GetUpdatedAvailableVerbsList")]
    public static class SpiderSwordMeleeVerbListPatch
    {
        /// <summary>
        /// Narrows the melee verb list to verbs coming from the equipped sword. If none match, the
        /// list is left unchanged so the pawn still has verbs.
        /// </summary>
        public static void Postfix(Pawn ___pawn, ref List<VerbEntry> __result)
        {
            ThingWithComps sword = ___pawn?.equipment?.Primary;
            if (!SpiderSwordUtility.IsSpiderSword(sword) || __result == null)
            {
                return;
            }

            List<VerbEntry> swordEntries = __result
                .Where(entry => entry.verb?.EquipmentSource == sword || entry.verb?.Caster == sword)
                .ToList();
            if (swordEntries.Count > 0)
            {
                __result = swordEntries;
            }
        }
    }

    [HarmonyPatch(typeof(StunHandler), "StunFor")]
    public static class TornButterflyStunPatch
    {
        /// <summary>
        /// Returning false skips StunFor entirely for butterfly holders.
        /// </summary>
        public static bool Prefix(Pawn ___parentPawn)
        {
            return !SpiderSwordUtility.HasTornButterfly(___parentPawn);
        }
    }

    [HarmonyPatch(typeof(Pawn_StanceTracker), "StaggerFor")]
    public static class TornButterflyStaggerPatch
    {
        /// <summary>
        /// Returning false skips StaggerFor entirely for butterfly holders.
        /// </summary>
        public static bool Prefix(Pawn ___pawn)
        {
            return !SpiderSwordUtility.HasTornButterfly(___pawn);
        }
    }

    [HarmonyPatch(typeof(StatPart_TerrainMoveSpeed), nameof(StatPart_TerrainMoveSpeed.TransformValue))]
    public static class TornButterflyTerrainMoveSpeedStatPatch
    {
        /// <summary>
        /// Stores the incoming value so the postfix can undo whatever terrain adjustment the
        /// original applied.
        /// </summary>
        public static void Prefix(StatRequest req, float val, out float __state)
        {
            __state = val;
        }

        public static void Postfix(StatRequest req, ref float val, float __state)
        {
            if (SpiderSwordUtility.HasTornButterfly(req.Pawn))
            {
                val = __state;
            }
        }
    }

    [HarmonyPatch(typeof(Pawn_PathFollower), "CostToMoveIntoCell", new Type[] { typeof(IntVec3) })]
    public static class TornButterflyPathTerrainCostPatch
    {
        // Subtracts the terrain's path cost from the move cost, with a floor of 1. For example, 13
        // with pathCost 10 becomes 3, and 10 with pathCost 14 becomes 1. The static overload below
        // does the same.
        public static void Postfix(Pawn ___pawn, IntVec3 c, ref float __result)
        {
            if (!SpiderSwordUtility.HasTornButterfly(___pawn) || ___pawn?.Map == null || !c.InBounds(___pawn.Map))
            {
                return;
            }

            TerrainDef terrain = GridsUtility.GetTerrain(c, ___pawn.Map);
            __result = Mathf.Max(1f, __result - terrain.pathCost);
        }
    }

    [HarmonyPatch(typeof(Pawn_PathFollower), "CostToMoveIntoCell", new Type[] { typeof(Pawn), typeof(IntVec3) })]
    public static class TornButterflyStaticPathTerrainCostPatch
    {
        public static void Postfix(Pawn pawn, IntVec3 c, ref float __result)
        {
            if (!SpiderSwordUtility.HasTornButterfly(pawn) || pawn?.Map == null || !c.InBounds(pawn.Map))
            {
                return;
            }

            TerrainDef terrain = GridsUtility.GetTerrain(c, pawn.Map);
            __result = Mathf.Max(1f, __result - terrain.pathCost);
        }
    }

    [HarmonyPatch(typeof(FireUtility), "TryAttachFire")]
    public static class TornButterflyFireAttachPatch
    {
        /// <summary>
        /// Refuses to attach fire to butterfly holders. Every other thing proceeds normally.
        /// </summary>
        public static bool Prefix(Thing t)
        {
            return !(t is Pawn pawn) || !SpiderSwordUtility.HasTornButterfly(pawn);
        }
    }

    [HarmonyPatch(typeof(Pawn_MeleeVerbs), "TryGetMeleeVerb")]
    public static class SpiderSwordTryGetMeleeVerbPatch
    {
        /// <summary>
        /// If the chosen verb does not come from the equipped sword, it is replaced with the first
        /// sword verb from the updated list, which the patch above has already narrowed.
        /// </summary>
        public static void Postfix(Pawn ___pawn, ref Verb __result)
        {
            ThingWithComps sword = ___pawn?.equipment?.Primary;
            if (!SpiderSwordUtility.IsSpiderSword(sword))
            {
                return;
            }

            if (__result?.EquipmentSource == sword || __result?.Caster == sword)
            {
                return;
            }

            Verb swordVerb = ___pawn.meleeVerbs.GetUpdatedAvailableVerbsList(false)
                .Select(entry => entry.verb)
                .FirstOrDefault(verb => verb?.EquipmentSource == sword || verb?.Caster == sword);
            if (swordVerb != null)
            {
                __result = swordVerb;
            }
        }
    }

    [HarmonyPatch(typeof(Pawn_EquipmentTracker), nameof(Pawn_EquipmentTracker.AddEquipment))]
    public static class AddEquipmentPatch
    {
        /// <summary>
        /// Refuses items whose bond rejects this pawn. It also refuses any other item while the
        /// sword is primary, so the sword cannot be swapped out.
        /// </summary>
        public static bool Prefix(Pawn_EquipmentTracker __instance, ThingWithComps newEq, Pawn ___pawn)
        {
            CompSpiderSwordBond bond = SpiderSwordUtility.GetBondComp(newEq);
            if (bond != null && !bond.CanBindOrUse(___pawn))
            {
                Messages.Message(SpiderSwordUtility.TranslateOrFallback("SS_MessageAlreadyBound", "This blade is already bound to another wielder."), ___pawn, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            ThingWithComps primary = __instance.Primary;
            if (SpiderSwordUtility.IsSpiderSword(primary) && primary != newEq)
            {
                Messages.Message(SpiderSwordUtility.TranslateOrFallback("SS_MessageCannotUnequip", "The Blade of the House of Spiders cannot be unequipped."), ___pawn, MessageTypeDefOf.RejectInput, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Binds the bond to the pawn, grants the ability when the new item has a bond, and
        /// refreshes the butterfly state.
        /// </summary>
        public static void Postfix(ThingWithComps newEq, Pawn ___pawn)
        {
            CompSpiderSwordBond bond = SpiderSwordUtility.GetBondComp(newEq);
            bond?.BindTo(___pawn);
            if (bond != null)
            {
                SpiderSwordUtility.EnsureCheonSalAbility(___pawn);
            }
            SpiderSwordUtility.UpdateTornButterfly(___pawn);
        }
    }

    [HarmonyPatch(typeof(Pawn_EquipmentTracker), "TryDropEquipment")]
    public static class TryDropEquipmentPatch
    {
        /// <summary>
        /// Reports failure with no resulting item, so the sword is never dropped.
        /// </summary>
        public static bool Prefix(ThingWithComps eq, ref ThingWithComps resultingEq, ref bool __result)
        {
            if (!SpiderSwordUtility.IsSpiderSword(eq))
            {
                return true;
            }

            resultingEq = null;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Pawn_EquipmentTracker), "TryTransferEquipmentToContainer")]
    public static class TryTransferEquipmentPatch
    {
        /// <summary>
        /// Reports failure, so the sword is never moved into a container.
        /// </summary>
        public static bool Prefix(ThingWithComps eq, ref bool __result)
        {
            if (!SpiderSwordUtility.IsSpiderSword(eq))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Pawn_EquipmentTracker), "Remove")]
    public static class RemoveEquipmentPatch
    {
        /// <summary>
        /// Skips removal for the sword and lets every other item through.
        /// </summary>
        public static bool Prefix(ThingWithComps eq)
        {
            return !SpiderSwordUtility.IsSpiderSword(eq);
        }
    }

    [HarmonyPatch(typeof(Pawn_EquipmentTracker), "DestroyEquipment")]
    public static class DestroyEquipmentPatch
    {
        /// <summary>
        /// Skips destruction for the sword and lets every other item through.
        /// </summary>
        public static bool Prefix(ThingWithComps eq)
        {
            return !SpiderSwordUtility.IsSpiderSword(eq);
        }
    }

    [HarmonyPatch(typeof(PawnRenderer), "RenderPawnAt")]
    public static class PawnRendererFadePatch
    {
        /// <summary>
        /// These members are looked up by name through reflection. If any lookup fails, the prefix
        /// falls back to normal rendering.
        /// </summary>
        private static readonly MethodInfo ParallelGetPreRenderResultsMethod = AccessTools.Method(typeof(PawnRenderer), "ParallelGetPreRenderResults", new Type[] { typeof(Vector3), typeof(Rot4?), typeof(bool), typeof(bool) });
        private static readonly MethodInfo RenderPawnInternalMethod = AccessTools.Method(typeof(PawnRenderer), "RenderPawnInternal");
        private static readonly Type PreRenderResultsType = AccessTools.Inner(typeof(PawnRenderer), "PreRenderResults");
        private static readonly FieldInfo DrawField = AccessTools.Field(PreRenderResultsType, "draw");
        private static readonly FieldInfo ParmsField = AccessTools.Field(PreRenderResultsType, "parms");

        /// <summary>
        /// An alpha of 0.999 or more renders normally, and 0.001 or less draws nothing. Anything in
        /// between repeats the render path with the tint alpha multiplied, then draws the stance
        /// and path overlays that are skipped along with the original.
        /// </summary>
        public static bool Prefix(PawnRenderer __instance, Pawn ___pawn, Vector3 drawLoc, Rot4? rotOverride, bool neverAimWeapon)
        {
            // Without a game or component, the alpha defaults to 1, which means normal rendering.
            float alpha = Current.Game?.GetComponent<SpiderSwordGameComponent>()?.AlphaFor(___pawn) ?? 1f;
            if (alpha >= 0.999f)
            {
                return true;
            }

            if (alpha <= 0.001f)
            {
                return false;
            }

            if (ParallelGetPreRenderResultsMethod == null || RenderPawnInternalMethod == null || DrawField == null || ParmsField == null)
            {
                return true;
            }

            __instance.EnsureGraphicsInitialized();
            object renderResults = ParallelGetPreRenderResultsMethod.Invoke(__instance, new object[] { drawLoc, rotOverride, neverAimWeapon, true });
            // Draws nothing when the pre-render step reports that the pawn should not be drawn.
            if (renderResults == null || !(bool)DrawField.GetValue(renderResults))
            {
                return false;
            }

            PawnDrawParms parms = (PawnDrawParms)ParmsField.GetValue(renderResults);
            Color tint = parms.tint;
            tint.a *= alpha;
            parms.tint = tint;
            RenderPawnInternalMethod.Invoke(__instance, new object[] { parms });

            if (___pawn.Spawned && !___pawn.Dead)
            {
                ___pawn.stances?.StanceTrackerDraw();
                ___pawn.pather?.PatherDraw();
            }

            return false;
        }
    }
}

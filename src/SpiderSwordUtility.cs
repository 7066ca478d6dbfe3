/*
 * Shared helpers that the comps and hediffs call for sword checks, stack bookkeeping and Torn
 * Butterfly rules. A stack is a hediff's severity rounded to an integer and clamped to the def's
 * maxSeverity. Torn Butterfly applies only while the pawn holds the sword and no fighting ally of
 * the same faction is on the map. Its severity follows Entanglement, which picks the incoming and
 * outgoing damage tiers. Other helpers spawn slash motes and sounds, and at the top tier give a
 * chance to ignore a hit.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace SpiderWebSword;

public static class SpiderSwordUtility
{
    public static bool IsSpiderSword(Thing thing)
    {
        return thing != null && thing.def == SS_DefOf.SS_SpiderWebSword;
    }

    public static bool IsSpecialDamage(DamageDef def)
    {
        return def == SS_DefOf.SS_LinkDamage || def == SS_DefOf.SS_CheonSalDamage || def == SS_DefOf.SS_SpaceSlashDamage;
    }

    public static Pawn GetEquippedPawn(ThingWithComps weapon)
    {
        CompEquippable equippable = weapon?.TryGetComp<CompEquippable>();
        return equippable?.PrimaryVerb?.CasterPawn;
    }

    public static bool HasSpiderSword(Pawn pawn)
    {
        return pawn?.equipment?.Primary != null && IsSpiderSword(pawn.equipment.Primary);
    }

    public static CompSpiderSwordBond GetBondComp(Thing thing)
    {
        return thing is ThingWithComps item ? item.TryGetComp<CompSpiderSwordBond>() : null;
    }

    public static void EnsurePermanentHediffs(Pawn pawn)
    {
        EnsureHediff(pawn, SS_DefOf.SS_Entanglement, 0f);
        EnsureHediff(pawn, SS_DefOf.SS_Wisdom, 0f);
    }

    public static void EnsureCheonSalAbility(Pawn pawn)
    {
        if (pawn?.abilities == null || pawn.abilities.GetAbility(SS_DefOf.SS_CheonSalAbility) != null)
        {
            return;
        }

        pawn.abilities.GainAbility(SS_DefOf.SS_CheonSalAbility);
    }

    /// <summary>
    /// An existing hediff is returned unchanged; the severity argument applies only when a new one
    /// is created, clamped to [0, maxSeverity].
    /// </summary>
    public static Hediff EnsureHediff(Pawn pawn, HediffDef def, float severity)
    {
        Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
        if (hediff != null)
        {
            return hediff;
        }

        hediff = HediffMaker.MakeHediff(def, pawn);
        hediff.Severity = Mathf.Clamp(severity, 0f, def.maxSeverity);
        pawn.health.AddHediff(hediff);
        return hediff;
    }

    public static int Stack(Pawn pawn, HediffDef def)
    {
        Hediff hediff = pawn?.health?.hediffSet?.GetFirstHediffOfDef(def);
        // Example: severity 2.6 reads as 3; a missing hediff reads as 0.
        return hediff != null ? Mathf.RoundToInt(hediff.Severity) : 0;
    }

    public static string TranslateOrFallback(string key, string fallback, params NamedArgument[] args)
    {
        string translated = key.Translate(args);
        // When Translate gives back the key itself, the key is treated as untranslated and the
        // fallback is returned.
        return translated == key ? fallback : translated;
    }

    public static void SetStack(Pawn pawn, HediffDef def, int value)
    {
        Hediff hediff = EnsureHediff(pawn, def, 0f);
        // Example: with maxSeverity 9, a value of 12 is stored as 9 and -1 as 0.
        hediff.Severity = Mathf.Clamp(value, 0, Mathf.RoundToInt(def.maxSeverity));
    }

    public static void AddStack(Pawn pawn, HediffDef def, int amount)
    {
        // A negative amount removes stacks; the sum is clamped in SetStack.
        SetStack(pawn, def, Stack(pawn, def) + amount);
    }

    public static bool HasTornButterfly(Pawn pawn)
    {
        if (pawn == null) return false;
        return pawn.health?.hediffSet?.HasHediff(SS_DefOf.SS_TornButterfly) ?? false;
    }

    public static void UpdateTornButterfly(Pawn pawn)
    {
        if (pawn == null || pawn.health == null)
        {
            return;
        }

        // The buff requires a sword in the primary slot and no blocking ally; otherwise any
        // existing hediff is removed.
        bool shouldHave = HasSpiderSword(pawn) && !HasBlockingAlly(pawn);
        Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_TornButterfly);
        if (!shouldHave)
        {
            if (hediff != null)
            {
                pawn.health.RemoveHediff(hediff);
            }
            return;
        }

        if (hediff == null)
        {
            hediff = HediffMaker.MakeHediff(SS_DefOf.SS_TornButterfly, pawn);
            pawn.health.AddHediff(hediff);
        }

        // Example: an entanglement stack of 11 is clamped to 9 and reaches the max tier.
        hediff.Severity = Mathf.Clamp(Stack(pawn, SS_DefOf.SS_Entanglement), 0f, 9f);
    }

    public static float TornButterflyOutgoingFactor(Pawn pawn)
    {
        if (!HasTornButterfly(pawn))
        {
            return 1f;
        }

        // Tiers: stacks 0–2 give 1.5, 3–5 give 2, 6–8 give 3, and 9 or more give 4.
        int stack = Stack(pawn, SS_DefOf.SS_Entanglement);
        if (stack >= 9) return 4f;
        if (stack >= 6) return 3f;
        if (stack >= 3) return 2f;
        return 1.5f;
    }

    public static float TornButterflyIncomingFactor(Pawn pawn)
    {
        if (!HasTornButterfly(pawn)) return 1f;
        // Tiers mirror the outgoing ones; for example, a stack of 7 takes 0.375 of incoming
        // damage.
        int stack = Stack(pawn, SS_DefOf.SS_Entanglement);
        if (stack >= 9) return 0.2f;
        if (stack >= 6) return 0.375f;
        if (stack >= 3) return 0.5f;
        return 0.75f;
    }

    public static bool HasBlockingAlly(Pawn pawn)
    {
        // MapHeld also finds the map of a carried pawn. A pawn with no faction never counts as
        // having allies.
        Map map = pawn.MapHeld;
        if (map == null || pawn.Faction == null) return false;

        foreach (Pawn ally in map.mapPawns.AllPawnsSpawned)
        {
            if (ally == pawn || ally.Dead || ally.Faction != pawn.Faction)
            {
                continue;
            }

            // Any same-faction mechanoid or animal blocks, whether or not it can fight. A
            // humanlike blocks only if it is capable of violence.
            if (ally.RaceProps.IsMechanoid || ally.RaceProps.Animal)
            {
                return true;
            }

            if (ally.RaceProps.Humanlike && !ally.WorkTagIsDisabled(WorkTags.Violent))
            {
                return true;
            }
        }

        return false;
    }

    public static SpiderSwordGameComponent GameComp()
    {
        return Current.Game.GetComponent<SpiderSwordGameComponent>();
    }

    public static void ThrowLinkEffect(Pawn target)
    {
        ThrowSwordPath(null, target);
    }

    public static void ThrowSwordPath(Pawn attacker, Pawn target)
    {
        if (target?.Map == null)
        {
            return;
        }

        Mote mote = (Mote)ThingMaker.MakeThing(SS_DefOf.SS_Mote_SwordPath);
        GenSpawn.Spawn(mote, target.Position, target.Map);
        // The mote is spawned on the target's cell, then moved to the target's exact drawn
        // position.
        mote.exactPosition = target.DrawPos;
        if (attacker != null)
        {
            Vector3 direction = target.DrawPos - attacker.DrawPos;
            // Aligns the mote along the line from attacker to target; ThrowLinkEffect passes no
            // attacker and gets a random angle.
            mote.exactRotation = direction.AngleFlat();
        }
        else
        {
            mote.exactRotation = Rand.Range(0f, 360f);
        }

        SS_DefOf.SS_Sound_WisdomHit.PlayOneShot(new TargetInfo(target.Position, target.Map));
    }

    public static bool HasMaxTornButterfly(Pawn pawn)
    {
        Hediff hediff = pawn?.health?.hediffSet?.GetFirstHediffOfDef(SS_DefOf.SS_TornButterfly);
        return hediff != null && hediff.Severity >= 9f;
    }

    public static bool ShouldIgnoreDamageAtMaxButterfly(Pawn pawn, DamageInfo dinfo)
    {
        if (!HasMaxTornButterfly(pawn))
        {
            return false;
        }

        // At the top tier a hit is ignored with a 99% chance if it counts as ranged, and 90%
        // otherwise.
        return Rand.Chance(IsRangedDamage(dinfo) ? 0.99f : 0.9f);
    }

    private static bool IsRangedDamage(DamageInfo dinfo)
    {
        if (dinfo.Weapon?.Verbs != null && dinfo.Weapon.Verbs.Any(verb => verb.Ranged))
        {
            return true;
        }

        if (dinfo.Weapon != null && dinfo.Weapon.IsRangedWeapon)
        {
            return true;
        }

        // With no weapon to judge by, distance decides. Adjacent cells, including diagonals at
        // about 1.41, count as melee; anything beyond 1.9 cells counts as ranged.
        if (dinfo.Instigator is Pawn attacker && dinfo.IntendedTarget is Pawn target)
        {
            return attacker.PositionHeld.DistanceTo(target.PositionHeld) > 1.9f;
        }

        return false;
    }
}

/*
 * Turns hediff severity into integer stacks shown in labels and gives each stack hediff its
 * effect. Sword Scar keeps one to ten afterimage motes attached to the pawn to match its stack.
 * When the pawn dies, Sword Scar hands its stacks one at a time to nearby pawns. Torn Butterfly
 * cancels stuns every 30 ticks and, at severity 9, removes the two worst injuries every 300 ticks.
 * Its tooltip reads the damage factors from SpiderSwordUtility.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace SpiderWebSword;

public sealed class Hediff_Entanglement : HediffWithComps
{
    /// <summary>
    /// The stack is the rounded severity; a severity of 4.6 shows as "[5]".
    /// </summary>
    public override string Label => $"{base.Label} [{Mathf.RoundToInt(Severity)}]";

    public override string TipStringExtra
    {
        get
        {
            int current = Mathf.RoundToInt(Severity);
            // The fallback text is used when the key has no translation; the current value is
            // passed as ENTANGLEMENT.
            return SpiderSwordUtility.TranslateOrFallback("SS_EntanglementTip", $"Current entanglement: {current} / 9", current.Named("ENTANGLEMENT"));
        }
    }
}

public class Hediff_StackedLabel : HediffWithComps
{
    public override string Label => $"{base.Label} [{Mathf.RoundToInt(Severity)}]";
}

public sealed class Hediff_SwordScar : Hediff_StackedLabel
{
    private const int MaxScarMotes = 10;
    private const float DeathSpreadRadius = 2f;
    /// <summary>
    /// Held only in memory and rebuilt from severity on every tick.
    /// </summary>
    private readonly List<Mote> scarMotes = new List<Mote>();

    public override void PostTick()
    {
        base.PostTick();
        // If the pawn is unspawned or the scar has no stacks, every mote is destroyed, so no
        // afterimages are left behind.
        if (pawn == null || !pawn.Spawned || Severity <= 0f)
        {
            DestroyScarMotes();
            return;
        }

        // Motes destroyed by other means are pruned here and replaced by the loop below.
        scarMotes.RemoveAll(mote => mote == null || mote.Destroyed);
        // Example: severity 3.2 gives 4 motes, 0.4 gives 1, and 15 is capped at 10.
        int desired = Mathf.Clamp(Mathf.CeilToInt(Severity), 1, MaxScarMotes);
        while (scarMotes.Count < desired)
        {
            Mote mote = (Mote)ThingMaker.MakeThing(SS_DefOf.SS_Mote_SwordScarAfterimage);
            GenSpawn.Spawn(mote, pawn.Position, pawn.Map);
            mote.exactRotation = Rand.Range(0f, 360f);
            // Each mote is attached to the pawn at a random offset, so it follows the pawn's
            // movement.
            mote.Attach(new TargetInfo(pawn), RandomScarMoteOffset(), false);
            scarMotes.Add(mote);
        }

        while (scarMotes.Count > desired)
        {
            Mote mote = scarMotes[scarMotes.Count - 1];
            scarMotes.RemoveAt(scarMotes.Count - 1);
            if (mote != null && !mote.Destroyed)
            {
                mote.Destroy(DestroyMode.Vanish);
            }
        }

        foreach (Mote mote in scarMotes)
        {
            // Maintain is called on every tick to keep the attached motes alive while the scar
            // lasts.
            mote.Maintain();
        }
    }

    public override void PostRemoved()
    {
        base.PostRemoved();
        DestroyScarMotes();
    }

    public override void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit)
    {
        base.Notify_PawnDied(dinfo, culprit);
        SpreadScarsOnDeath(dinfo);
    }

    private static Vector3 RandomScarMoteOffset()
    {
        // The z range runs from -0.18 to 0.38, so most afterimages sit above the pawn's center.
        return new Vector3(Rand.Range(-0.32f, 0.32f), 0f, Rand.Range(-0.18f, 0.38f));
    }

    private void DestroyScarMotes()
    {
        foreach (Mote mote in scarMotes)
        {
            if (mote != null && !mote.Destroyed)
            {
                mote.Destroy(DestroyMode.Vanish);
            }
        }

        scarMotes.Clear();
    }

    private void SpreadScarsOnDeath(DamageInfo? dinfo)
    {
        // Each rounded stack becomes one spark, and each spark adds one scar stack to a random
        // nearby target.
        int sparks = Mathf.RoundToInt(Severity);
        if (sparks <= 0 || pawn?.Map == null)
        {
            return;
        }

        Pawn attacker = dinfo?.Instigator as Pawn;
        var candidates = pawn.Map.mapPawns.AllPawnsSpawned
            .Where(candidate => IsValidDeathSpreadTarget(candidate, attacker))
            .ToList();

        for (; sparks > 0; sparks--)
        {
            // The cap is checked again for each spark, because earlier sparks can fill a target.
            // Picks are made with replacement, so one pawn can receive several stacks.
            candidates.RemoveAll(target => SpiderSwordUtility.Stack(target, SS_DefOf.SS_SwordScar) >= Mathf.RoundToInt(SS_DefOf.SS_SwordScar.maxSeverity));
            if (candidates.Count == 0)
            {
                break;
            }

            Pawn target = candidates.RandomElement();
            SpiderSwordUtility.AddStack(target, SS_DefOf.SS_SwordScar, 1);
        }
    }

    private bool IsValidDeathSpreadTarget(Pawn candidate, Pawn attacker)
    {
        // Only live, spawned pawns other than the one that died qualify.
        if (candidate == null || candidate == pawn || candidate.Dead || candidate.Destroyed || !candidate.Spawned)
        {
            return false;
        }

        // Distance is measured from the cell of the pawn that died; anything more than 2 cells
        // away is skipped.
        if (candidate.Position.DistanceTo(pawn.Position) > DeathSpreadRadius)
        {
            return false;
        }

        // With a pawn attacker, the scars go to pawns hostile to that attacker; otherwise they go
        // to members of the dead pawn's own faction.
        if (attacker != null)
        {
            return candidate.HostileTo(attacker);
        }

        return pawn.Faction != null && candidate.Faction == pawn.Faction;
    }
}

public sealed class Hediff_TornButterfly : HediffWithComps
{
    /// <summary>
    /// Severity mirrors the entanglement stack, clamped to 0–9 by UpdateTornButterfly, so 9 is the
    /// top tier.
    /// </summary>
    private bool IsMaxStack => Severity >= 9f;

    public override void PostAdd(DamageInfo? dinfo)
    {
        base.PostAdd(dinfo);
        // Any stun is cleared at once on add, without waiting for the 30-tick cycle.
        StopCurrentStun();
    }

    public override void PostTick()
    {
        base.PostTick();
        if (Find.TickManager.TicksGame % 30 == 0)
        {
            StopCurrentStun();
        }

        // Adding the pawn's ID staggers pawns across the cycle; a pawn with ID 7 heals when the
        // tick count mod 300 equals 293.
        if (IsMaxStack && (Find.TickManager.TicksGame + pawn.thingIDNumber) % 300 == 0)
        {
            RemoveInjuries(2);
        }
    }

    public override string TipStringExtra
    {
        get
        {
            // The tooltip reads the entanglement stack directly, so it matches the factor tiers in
            // SpiderSwordUtility.
            int stack = SpiderSwordUtility.Stack(pawn, SS_DefOf.SS_Entanglement);
            string outgoing = SpiderSwordUtility.TornButterflyOutgoingFactor(pawn).ToString("0.###");
            string incoming = SpiderSwordUtility.TornButterflyIncomingFactor(pawn).ToString("0.###");
            return SpiderSwordUtility.TranslateOrFallback("SS_TornButterflyTipPain", "Pain x0") + "\n"
                + SpiderSwordUtility.TranslateOrFallback("SS_TornButterflyTipEntanglement", $"Current entanglement: {stack} / 9", stack.Named("ENTANGLEMENT")) + "\n"
                + SpiderSwordUtility.TranslateOrFallback("SS_TornButterflyTipOutgoingDamage", "Outgoing damage x" + outgoing, outgoing.Named("FACTOR")) + "\n"
                + SpiderSwordUtility.TranslateOrFallback("SS_TornButterflyTipIncomingDamage", "Incoming damage x" + incoming, incoming.Named("FACTOR")) + "\n"
                + SpiderSwordUtility.TranslateOrFallback("SS_TornButterflyTipImmunities", "Ignores stun, stagger, terrain movement penalties, and flammability.") + "\n"
                + SpiderSwordUtility.TranslateOrFallback("SS_TornButterflyTipRequiredForEffects", "Without this hediff, Link and bladetrail application will not trigger.");
        }
    }

    private void StopCurrentStun()
    {
        if (pawn == null)
        {
            return;
        }

        // An ordinary pawn keeps its stun handler in its stance tracker; a pawn without either
        // handler is skipped quietly.
        (pawn.stances?.stunner ?? pawn.TryGetComp<CompStunnable>()?.StunHandler)?.StopStun();
    }

    private void RemoveInjuries(int count)
    {
        if (pawn?.health?.hediffSet?.hediffs == null)
        {
            return;
        }

        // Picks the visible injuries with the highest severity. The list is built before any
        // removal, because RemoveHediff changes the set being read.
        List<Hediff_Injury> injuries = pawn.health.hediffSet.hediffs
            .OfType<Hediff_Injury>()
            .Where(hediff => hediff.Visible && hediff.Severity > 0f)
            .OrderByDescending(hediff => hediff.Severity)
            .Take(count)
            .ToList();

        foreach (Hediff_Injury injury in injuries)
        {
            // Each injury is checked again before removal and skipped if it is no longer in the
            // set.
            if (pawn.health.hediffSet.hediffs.Contains(injury))
            {
                pawn.health.RemoveHediff(injury);
            }
        }
    }
}

/*
 * Keeps the sword's bond and its wielder's buffs current, runs the Cheon Sal ability, and holds
 * timed state for the game and the map. Every 60 ticks the bond comp binds the sword to the first
 * pawn found wielding it. It then re-applies the permanent hediffs, the ability and the Torn
 * Butterfly state through SpiderSwordUtility. The ability comp hands activation to
 * SpiderSwordCombat and uses its disabled reason both to grey out the gizmo and to refuse targets.
 * The game component runs delayed actions, fade-then-vanish timers and per-pawn cooldowns by tick
 * number and saves the fades and cooldowns with the game, and the map component draws slash lines
 * that fade over 120 ticks.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace SpiderWebSword;

public sealed class CompProperties_SpiderSwordBond : CompProperties
{
    public CompProperties_SpiderSwordBond()
    {
        compClass = typeof(CompSpiderSwordBond);
    }
}

public sealed class CompSpiderSwordBond : ThingComp
{
    /// <summary>
    /// A value of -1 means unbound; IsBound tests for &gt;= 0. The ID is kept instead of a Pawn
    /// reference so that it can be saved as a plain value in PostExposeData.
    /// </summary>
    private int boundPawnId = -1;
    /// <summary>
    /// Short label taken when the bond is made, and saved together with the ID.
    /// </summary>
    private string boundPawnLabel;

    public bool IsBound => boundPawnId >= 0;

    public bool IsBoundTo(Pawn pawn)
    {
        return pawn != null && boundPawnId == pawn.thingIDNumber;
    }

    public bool CanBindOrUse(Pawn pawn)
    {
        // True for an unbound sword or for its bound pawn; a null pawn is always refused.
        return pawn != null && (!IsBound || IsBoundTo(pawn));
    }

    /// <summary>
    /// Binding happens only once: after an ID is set, every later call returns early, so the first
    /// wielder keeps the bond.
    /// </summary>
    public void BindTo(Pawn pawn)
    {
        if (pawn == null || IsBound)
        {
            return;
        }

        boundPawnId = pawn.thingIDNumber;
        boundPawnLabel = pawn.LabelShort;
        SpiderSwordUtility.EnsurePermanentHediffs(pawn);
    }

    public override void PostExposeData()
    {
        Scribe_Values.Look(ref boundPawnId, "boundPawnId", -1);
        Scribe_Values.Look(ref boundPawnLabel, "boundPawnLabel");
    }

    public override IEnumerable<Gizmo> CompGetGizmosExtra()
    {
        foreach (Gizmo gizmo in base.CompGetGizmosExtra())
        {
            yield return gizmo;
        }
    }

    public override void CompTick()
    {
        base.CompTick();
        // Throttle: only ticks that are multiples of 60 (60, 120, …) go on, so the upkeep below
        // runs once per 60 ticks.
        if (Find.TickManager.TicksGame % 60 != 0)
        {
            return;
        }

        // The caster of the primary verb is the pawn holding the sword; a sword lying on the
        // ground gives null and is skipped.
        Pawn pawn = SpiderSwordUtility.GetEquippedPawn(parent);
        if (pawn == null)
        {
            return;
        }

        // The bond is set before the upkeep calls. The upkeep calls below then act on whichever
        // pawn currently wields the sword.
        BindTo(pawn);
        // BindTo adds the permanent hediffs only on the first bind. Calling it again here restores
        // them if they were removed, and does nothing when they are already present.
        SpiderSwordUtility.EnsurePermanentHediffs(pawn);
        SpiderSwordUtility.EnsureCheonSalAbility(pawn);
        // The sword and ally conditions are checked again on every pass, so the buff appears or
        // drops within 60 ticks of a change.
        SpiderSwordUtility.UpdateTornButterfly(pawn);
    }
}

public sealed class CompProperties_AbilityCheonSal : CompProperties_AbilityEffect
{
    public CompProperties_AbilityCheonSal()
    {
        compClass = typeof(CompAbilityEffect_CheonSal);
    }
}

public sealed class CompAbilityEffect_CheonSal : CompAbilityEffect
{
    public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
    {
        base.Apply(target, dest);
        SpiderSwordCombat.TryCheonSal(parent.pawn);
    }

    public override bool GizmoDisabled(out string reason)
    {
        if (base.GizmoDisabled(out reason))
        {
            return true;
        }

        // A null or empty reason means the ability is usable; any text disables the gizmo and is
        // shown as the reason.
        reason = SpiderSwordCombat.GetCheonSalDisabledReason(parent.pawn);
        return !reason.NullOrEmpty();
    }

    public override bool CanApplyOn(LocalTargetInfo target, LocalTargetInfo dest)
    {
        // The same check runs again when a target is chosen, so a state that changes after the
        // gizmo was drawn still blocks the cast.
        return SpiderSwordCombat.GetCheonSalDisabledReason(parent.pawn).NullOrEmpty()
            && base.CanApplyOn(target, dest);
    }
}

public sealed class SpiderSwordGameComponent : GameComponent
{
    private readonly struct ScheduledAction
    {
        public readonly int DueTick;
        public readonly System.Action Action;

        public ScheduledAction(int dueTick, System.Action action)
        {
            DueTick = dueTick;
            Action = action;
        }
    }

    private sealed class FadeEntry
    {
        public readonly Pawn Pawn;
        public readonly int StartTick;
        public readonly int Duration;

        public FadeEntry(Pawn pawn, int startTick, int duration)
        {
            Pawn = pawn;
            StartTick = startTick;
            Duration = duration;
        }
    }

    /// <summary>
    /// Unordered list that is scanned in full on every tick.
    /// </summary>
    private readonly List<ScheduledAction> actions = new List<ScheduledAction>();
    /// <summary>
    /// Keyed by thingIDNumber, so a second StartFadeAndRemove on the same pawn replaces its entry
    /// and restarts the timer.
    /// </summary>
    private readonly Dictionary<int, FadeEntry> fades = new Dictionary<int, FadeEntry>();
    /// <summary>
    /// Maps a pawn's ID to the absolute tick at which its cooldown ends.
    /// </summary>
    private Dictionary<int, int> cheonSalCooldownUntil = new Dictionary<int, int>();
    /// <summary>
    /// The fades as three parallel lists, filled only while saving and loading.
    /// </summary>
    private List<Pawn> fadePawns;
    private List<int> fadeStartTicks;
    private List<int> fadeDurations;

    public SpiderSwordGameComponent(Game game)
    {
    }

    public override void ExposeData()
    {
        base.ExposeData();
        if (Scribe.mode == LoadSaveMode.Saving)
        {
            fadePawns = fades.Values.Select(entry => entry.Pawn).ToList();
            fadeStartTicks = fades.Values.Select(entry => entry.StartTick).ToList();
            fadeDurations = fades.Values.Select(entry => entry.Duration).ToList();
        }

        Scribe_Collections.Look(ref cheonSalCooldownUntil, "cheonSalCooldownUntil", LookMode.Value, LookMode.Value);
        Scribe_Collections.Look(ref fadePawns, "fadePawns", LookMode.Reference);
        Scribe_Collections.Look(ref fadeStartTicks, "fadeStartTicks", LookMode.Value);
        Scribe_Collections.Look(ref fadeDurations, "fadeDurations", LookMode.Value);
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            // A save made without these elements loads with no cooldowns and no fades.
            cheonSalCooldownUntil ??= new Dictionary<int, int>();
            fades.Clear();
            for (int i = 0; i < (fadePawns?.Count ?? 0); i++)
            {
                // A pawn that is no longer on any map loads as null and is skipped.
                if (fadePawns[i] != null)
                {
                    fades[fadePawns[i].thingIDNumber] = new FadeEntry(fadePawns[i], fadeStartTicks[i], fadeDurations[i]);
                }
            }
        }
    }

    public void Schedule(int delayTicks, System.Action action)
    {
        // A delay of 0 or less makes the action due at once, so it runs on the next
        // GameComponentTick.
        actions.Add(new ScheduledAction(Find.TickManager.TicksGame + delayTicks, action));
    }

    public void StartFadeAndRemove(Pawn pawn, int ticks)
    {
        if (pawn == null)
        {
            return;
        }

        fades[pawn.thingIDNumber] = new FadeEntry(pawn, Find.TickManager.TicksGame, ticks);
    }

    public bool IsFading(Pawn pawn)
    {
        return pawn != null && fades.ContainsKey(pawn.thingIDNumber);
    }

    public void StartCheonSalCooldown(Pawn pawn, int ticks)
    {
        if (pawn != null)
        {
            cheonSalCooldownUntil[pawn.thingIDNumber] = Find.TickManager.TicksGame + ticks;
        }
    }

    public int CheonSalCooldownTicksRemaining(Pawn pawn)
    {
        if (pawn == null || !cheonSalCooldownUntil.TryGetValue(pawn.thingIDNumber, out int until))
        {
            return 0;
        }

        // Example: until = 5000 and now = 4700 gives 300; once now is past until, the result stays
        // at 0.
        return Mathf.Max(0, until - Find.TickManager.TicksGame);
    }

    public float AlphaFor(Pawn pawn)
    {
        if (pawn == null || !fades.TryGetValue(pawn.thingIDNumber, out FadeEntry entry))
        {
            return 1f;
        }

        int elapsed = Find.TickManager.TicksGame - entry.StartTick;
        // Alpha falls linearly from 1 to 0. For example, a duration of 60 with 15 ticks elapsed
        // gives 0.75. Math.Max guards against dividing by a zero duration.
        return Mathf.Clamp01(1f - ((float)elapsed / Math.Max(1, entry.Duration)));
    }

    public override void GameComponentTick()
    {
        int now = Find.TickManager.TicksGame;
        // The loop runs backward so RemoveAt does not skip entries. Each action is removed before
        // it is invoked, so an action that throws is not retried. A new action scheduled from
        // inside lands past index i and runs on a later tick.
        for (int i = actions.Count - 1; i >= 0; i--)
        {
            if (actions[i].DueTick <= now)
            {
                System.Action action = actions[i].Action;
                actions.RemoveAt(i);
                action?.Invoke();
            }
        }

        // Finished keys are collected and removed after the loop, because a Dictionary cannot be
        // changed while it is being enumerated.
        List<int> finished = null;
        foreach (KeyValuePair<int, FadeEntry> pair in fades)
        {
            FadeEntry entry = pair.Value;
            if (now - entry.StartTick >= entry.Duration)
            {
                // A pawn that is already destroyed is only dropped from the table.
                if (entry.Pawn != null && !entry.Pawn.Destroyed)
                {
                    entry.Pawn.Destroy(DestroyMode.Vanish);
                }

                finished ??= new List<int>();
                finished.Add(pair.Key);
            }
        }

        if (finished != null)
        {
            foreach (int key in finished)
            {
                fades.Remove(key);
            }
        }
    }
}

public sealed class SpiderSwordMapComponent : MapComponent
{
    private readonly struct SlashLine
    {
        public readonly IntVec3 Start;
        public readonly IntVec3 End;
        public readonly int EndTick;

        public SlashLine(IntVec3 start, IntVec3 end, int endTick)
        {
            Start = start;
            End = end;
            EndTick = endTick;
        }
    }

    private readonly List<SlashLine> slashLines = new List<SlashLine>();

    public SpiderSwordMapComponent(Map map) : base(map)
    {
    }

    public void AddSlashLine(IntVec3 start, IntVec3 end)
    {
        // Each line lives for 120 ticks from the moment it is added.
        slashLines.Add(new SlashLine(start, end, Find.TickManager.TicksGame + 120));
    }

    public override void MapComponentDraw()
    {
        int now = Find.TickManager.TicksGame;
        // Expired lines are pruned during drawing, backward so that removals do not shift
        // unvisited entries.
        for (int i = slashLines.Count - 1; i >= 0; i--)
        {
            SlashLine line = slashLines[i];
            if (line.EndTick <= now)
            {
                slashLines.RemoveAt(i);
                continue;
            }

            // Example: with 60 ticks left, alpha is 60 / 120 = 0.5.
            float alpha = Mathf.Clamp01((line.EndTick - now) / 120f);
            Material material = SolidColorMaterials.SimpleSolidColorMaterial(new Color(0.75f, 0.95f, 1f, alpha));
            // ToVector3Shifted uses cell centers, so the line runs from the middle of one cell to
            // the middle of the other.
            GenDraw.DrawLineBetween(line.Start.ToVector3Shifted(), line.End.ToVector3Shifted(), 0.18f, material);
        }
    }
}

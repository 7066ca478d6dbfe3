/*
 * Jobs 7, 8 and 9: stack labels and tooltips, Sword Scar's afterimages and death spread, and
 * Torn Butterfly's protections.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace SpiderWebSword.Tests;

/// <summary>
/// Checks the stack hediffs' labels and tooltips, Sword Scar's afterimage motes and its spread on
/// death, and the protections that Torn Butterfly gives. The tests set stacks directly through
/// SpiderSwordUtility.SetStack, then tick, kill, stun or query path costs and stat parts, comparing
/// a Torn Butterfly holder against a plain pawn.
/// </summary>
public class HediffTests
{
    [Fact]
    public void LabelsAndTooltipsShowStacksAndFactors()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Entanglement, 3);
        SpiderSwordUtility.UpdateTornButterfly(holder);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Wisdom, 12);
        Hediff entanglement = holder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_Entanglement);
        // Labels show the stack in brackets, and Entanglement's tip shows it out of 9.
        Assert.Equal("entanglement [3]", entanglement.Label);
        Assert.Equal("Current entanglement: 3 / 9", entanglement.TipStringExtra);
        Assert.Equal("wisdom [12]", holder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_Wisdom).Label);
        string[] tip = holder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_TornButterfly).TipStringExtra.Split('\n');
        // At Entanglement 3 the tip lists pain, the Entanglement line, and the factors from the
        // tier table (x2 and x0.5). The tip has 6 lines, and the last two are not checked.
        Assert.Equal(new[] { "Pain x0", "Current entanglement: 3 / 9", "Outgoing damage x2", "Incoming damage x0.5" }, tip.Take(4));
        Assert.Equal(6, tip.Length);
    }

    [Fact]
    public void AfterimagesFollowTheScarStack()
    {
        Map map = TestGame.NewMap();
        Pawn scarred = TestGame.Spawn(map, TestGame.Raiders, 4, 4);
        // The local function queries the map again on each call, so every call sees the current
        // motes.
        Mote[] Afterimages() => map.spawnedThings.OfType<Mote>().Where(mote => mote.def == SS_DefOf.SS_Mote_SwordScarAfterimage).ToArray();
        SpiderSwordUtility.SetStack(scarred, SS_DefOf.SS_SwordScar, 3);
        TestGame.Tick(5);
        // A scar of 3 gives 3 afterimages attached to the scarred pawn.
        Assert.Equal(3, Afterimages().Length);
        Assert.All(Afterimages(), mote => Assert.Same(scarred, mote.AttachedTo));
        SpiderSwordUtility.SetStack(scarred, SS_DefOf.SS_SwordScar, 40);
        TestGame.Tick(1);
        // A scar of 40 gives only 10 afterimages.
        Assert.Equal(10, Afterimages().Length);
        scarred.health.RemoveHediff(scarred.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_SwordScar));
        // Removing the scar clears its afterimages at once, with no tick needed.
        Assert.Empty(Afterimages());
    }

    [Fact]
    public void DeathSpreadsScarsToNearbyPawnsHostileToTheKiller()
    {
        Map map = TestGame.NewMap();
        Pawn killer = TestGame.Spawn(map, TestGame.Colony, 1, 1);
        Pawn dying = TestGame.Spawn(map, TestGame.Raiders, 10, 10);
        Pawn near = TestGame.Spawn(map, TestGame.Raiders, 11, 11);
        Pawn full = TestGame.Spawn(map, TestGame.Raiders, 10, 12);
        Pawn far = TestGame.Spawn(map, TestGame.Raiders, 13, 10);
        Pawn friend = TestGame.Spawn(map, TestGame.Colony, 9, 10);
        SpiderSwordUtility.SetStack(full, SS_DefOf.SS_SwordScar, 100);
        SpiderSwordUtility.SetStack(dying, SS_DefOf.SS_SwordScar, 4);
        TestGame.Damage(dying, "Blunt", 100f, killer);
        Assert.True(dying.Dead);
        // The killed pawn's 4 scar spreads to the raider at (11,11). The pawn at 100 stays at 100,
        // and the raider three cells away and the colonist get nothing.
        Assert.Equal(4, SpiderSwordUtility.Stack(near, SS_DefOf.SS_SwordScar));
        Assert.Equal(100, SpiderSwordUtility.Stack(full, SS_DefOf.SS_SwordScar));
        Assert.Equal(0, SpiderSwordUtility.Stack(far, SS_DefOf.SS_SwordScar) + SpiderSwordUtility.Stack(friend, SS_DefOf.SS_SwordScar));

        SpiderSwordUtility.SetStack(full, SS_DefOf.SS_SwordScar, 98);
        near.Kill(null);
        // From 98, another 4 stops at 100. This death had no killer, and the colonist still gets
        // no scar.
        Assert.Equal(100, SpiderSwordUtility.Stack(full, SS_DefOf.SS_SwordScar));
        Assert.Equal(0, SpiderSwordUtility.Stack(friend, SS_DefOf.SS_SwordScar));
    }

    [Fact]
    public void TornButterflyWardsOffStunStaggerTerrainAndFire()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Spawn(map, TestGame.Colony, 10, 1);
        Pawn plain = TestGame.Spawn(map, TestGame.Colony, 10, 3);
        IntVec3 mud = new IntVec3(10, 0, 2);
        StunHandler stun = holder.stances.stunner;
        stun.StunFor(100, null);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_TornButterfly, 5);
        // Gaining Torn Butterfly ends a stun that is already running.
        Assert.False(stun.Stunned);

        // Both pawns get the same stun, stagger and fire. Only the plain pawn ends up stunned,
        // staggered and burning.
        foreach (Pawn pawn in new[] { holder, plain })
        {
            pawn.stances.stunner.StunFor(100, null);
            pawn.stances.StaggerFor(100);
            FireUtility.TryAttachFire(pawn, 1f);
        }

        Assert.Equal(new[] { false, true }, new[] { holder, plain }.Select(pawn => pawn.stances.stunner.Stunned));
        Assert.Equal(new[] { false, true }, new[] { holder, plain }.Select(pawn => pawn.stances.Staggered));
        Assert.Equal(new[] { false, true }, new[] { holder, plain }.Select(pawn => pawn.IsBurning()));
        // The holder's cost to move into that cell is 13 against the plain pawn's 23, whether
        // asked through the pather instance or the static method.
        Assert.Equal(13f, holder.pather.CostToMoveIntoCell(mud));
        Assert.Equal(13f, Verse.AI.Pawn_PathFollower.CostToMoveIntoCell(holder, mud));
        Assert.Equal(23f, Verse.AI.Pawn_PathFollower.CostToMoveIntoCell(plain, mud));
        holder.Position = plain.Position = mud;
        float holderSpeed = 4.6f, plainSpeed = 4.6f;
        // On that cell the terrain speed stat part leaves the holder's 4.6 unchanged and lowers
        // the plain pawn's speed.
        new StatPart_TerrainMoveSpeed().TransformValue(StatRequest.For(holder), ref holderSpeed);
        new StatPart_TerrainMoveSpeed().TransformValue(StatRequest.For(plain), ref plainSpeed);
        Assert.Equal(4.6f, holderSpeed);
        Assert.True(plainSpeed < 4.6f);
    }

    [Fact]
    public void AtNineWoundsBarelyBleedAndTheWorstTwoHeal()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Spawn(map, TestGame.Colony, 10, 1);
        // Three cuts of 5, 9 and 7 give a total of 21.
        foreach (float severity in new[] { 5f, 9f, 7f })
        {
            Hediff injury = HediffMaker.MakeHediff(TestGame.Def<HediffDef>("Cut"), holder);
            injury.Severity = severity;
            holder.health.AddHediff(injury);
        }

        Hediff cut = holder.health.hediffSet.hediffs[0];
        Assert.Equal(0.3f, cut.BleedRate, 4);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_TornButterfly, 9);
        // Torn Butterfly 9 cuts the bleed rate from 0.3 to 0.00003, a factor of 1/10000, and the
        // scaled rate matches it.
        Assert.Equal(0.00003f, cut.BleedRate, 7);
        Assert.Equal(0.00003f, cut.BleedRateScaled, 7);

        // The heal lands when the game tick plus the pawn's ID is a multiple of 300. For ID 1234
        // that is 1234 % 300 = 34, so it is due on tick 266.
        int due = 300 - holder.thingIDNumber % 300;
        TestGame.Tick(due - 1);
        Assert.Equal(21f, TestGame.Injuries(holder));
        TestGame.Tick(1);
        // The heal removes the two worst cuts, 9 and 7, leaving only the 5.
        Assert.Equal(5f, TestGame.Injuries(holder));
    }
}

/*
 * Jobs 5 and 6: the damage prefix's scaling and the sword-hit postfix's transforms, scars and
 * wisdom, run through the damage worker as the game deals damage.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace SpiderWebSword.Tests;

/// <summary>
/// Tests the sword's damage handling by dealing damage through TestGame.Damage, a damage worker's
/// Apply or a real melee verb, then reading injury totals and stack counts. Entanglement tiers set
/// Torn Butterfly's damage factors, Sword Scar raises the damage a pawn takes, and hits on a holder
/// at Entanglement 9 are often ignored. Sword hits add scar and Wisdom, or, depending on scar and
/// Wisdom, move the holder, kill the target or strike other hostiles over later ticks. The private
/// Strike helper builds one shared scene for the transform tests.
/// </summary>
public class DamageTests
{
    /// <summary>
    /// Each row is one Entanglement tier with its expected outgoing and incoming factors.
    /// </summary>
    [Theory]
    [InlineData(2, 1.5f, 0.75f)]
    [InlineData(3, 2f, 0.5f)]
    [InlineData(6, 3f, 0.375f)]
    [InlineData(9, 4f, 0.2f)]
    public void EntanglementTiersPickTheFactors(int entanglement, float outgoing, float incoming)
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Entanglement, entanglement);
        Assert.Equal(outgoing, SpiderSwordUtility.TornButterflyOutgoingFactor(holder));
        Assert.Equal(incoming, SpiderSwordUtility.TornButterflyIncomingFactor(holder));
    }

    [Fact]
    public void PrefixScalesByAttackerVictimAndScar()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        Pawn raider = TestGame.Spawn(map, TestGame.Raiders, 15, 15);
        SpiderSwordUtility.SetStack(raider, SS_DefOf.SS_SwordScar, 30);
        // A scar of 30 turns 10 blunt damage into 13, a factor of 1.3.
        TestGame.Damage(raider, "Blunt", 10f, null);
        Assert.Equal(13f, TestGame.Injuries(raider), 3);
        // SS_LinkDamage from the holder adds exactly 10 more, taking the total from 13 to 23.
        TestGame.Damage(raider, "SS_LinkDamage", 10f, holder);
        Assert.Equal(23f, TestGame.Injuries(raider), 3);

        // Entanglement 3 gives an incoming factor of 0.5, so 10 damage would become 5. The result
        // of 5.5 shows that a scar of 10 applies a further factor of 1.1.
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Entanglement, 3);
        SpiderSwordUtility.UpdateTornButterfly(holder);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_SwordScar, 10);
        TestGame.Damage(holder, "Blunt", 10f, raider);
        Assert.Equal(5.5f, TestGame.Injuries(holder), 3);
    }

    [Fact]
    public void HitsAreIgnoredAtNineMostlyWhenRanged()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Entanglement, 9);
        SpiderSwordUtility.UpdateTornButterfly(holder);
        Pawn near = TestGame.Spawn(map, TestGame.Raiders, 6, 6);
        Pawn far = TestGame.Spawn(map, TestGame.Raiders, 5, 7);
        // A fixed seed makes the 2000 trials repeatable. The damage is tiny, so a hit counts as
        // landed whenever any damage is dealt at all.
        Rand.Seed = 7;
        int Landed(Pawn attacker) => Enumerable.Range(0, 2000).Count(_ =>
            TestGame.Def<DamageDef>("Blunt").Worker.Apply(new DamageInfo(TestGame.Def<DamageDef>("Blunt"), 0.001f, 0f, -1f, attacker, null, null, DamageInfo.SourceCategory.ThingOrUnknown, holder), holder).totalDamageDealt > 0f);
        // About 10% of hits from the near raider land, and about 1% from the far one.
        Assert.InRange(Landed(near), 150, 250);
        Assert.InRange(Landed(far), 5, 40);
    }

    [Fact]
    public void MeleeHitScarsTheVictimAndLinksByEntanglement()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Entanglement, 3);
        Pawn raider = TestGame.Spawn(map, TestGame.Raiders, 6, 5, "Mech");
        holder.meleeVerbs.TryGetMeleeVerb(raider).TryStartCastOn(raider);
        float firstHit = TestGame.Injuries(raider);
        // With Entanglement 3, the first melee hit deals at least 40 and adds 2 scar to the raider
        // and 2 Wisdom to the holder.
        Assert.True(firstHit >= 40f);
        Assert.Equal(2, SpiderSwordUtility.Stack(raider, SS_DefOf.SS_SwordScar));
        Assert.Equal(2, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));

        // Thirty ticks later a second hit equal to the first doubles the injuries and adds the
        // same 2 and 2 again.
        TestGame.Tick(30);
        Assert.Equal(firstHit * 2f, TestGame.Injuries(raider), 3);
        Assert.Equal(4, SpiderSwordUtility.Stack(raider, SS_DefOf.SS_SwordScar));
        Assert.Equal(4, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));
    }

    [Fact]
    public void WisdomIsHalvedRoundingUpFromScarFifty()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        Pawn raider = TestGame.Spawn(map, TestGame.Raiders, 15, 15);
        SpiderSwordUtility.SetStack(raider, SS_DefOf.SS_SwordScar, 49);
        // The scar starts at 49, so the first call adds the full 3 Wisdom and raises the scar to
        // 52.
        SpiderSwordCombat.AddSwordScarAndWisdom(holder, raider, 3, true);
        Assert.Equal(3, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));
        // At a scar of 52 the 3 is halved and rounded up to 2, so Wisdom is 5 and the scar is 55.
        SpiderSwordCombat.AddSwordScarAndWisdom(holder, raider, 3, true);
        Assert.Equal(5, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));
        Assert.Equal(55, SpiderSwordUtility.Stack(raider, SS_DefOf.SS_SwordScar));
    }

    /// <summary>
    /// Torn Butterfly is taken away, and a wolf ally keeps it away, so the hit runs the transform
    /// alone, without the scar and wisdom that Torn Butterfly adds.
    /// </summary>
    private static (Pawn, Pawn, Pawn[]) Strike(int scar, int wisdom, params int[] otherRaiderXs)
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        holder.health.RemoveHediff(holder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_TornButterfly));
        TestGame.Spawn(map, TestGame.Colony, 0, 0, "Wolf");
        Pawn raider = TestGame.Spawn(map, TestGame.Raiders, 7, 5, "Mech");
        // The extra raiders stand in the row y = 5 at the given x values.
        Pawn[] others = otherRaiderXs.Select(x => TestGame.Spawn(map, TestGame.Raiders, x, 5, "Mech")).ToArray();
        SpiderSwordUtility.SetStack(raider, SS_DefOf.SS_SwordScar, scar);
        SpiderSwordUtility.SetStack(holder, SS_DefOf.SS_Wisdom, wisdom);
        // A single point of blunt damage from the holder is enough to trigger the transform.
        TestGame.Damage(raider, "Blunt", 1f, holder);
        return (holder, raider, others);
    }

    [Fact]
    public void ScarAndWisdomPickTheTransform()
    {
        (Pawn holder, Pawn raider, _) = Strike(10, 50);
        // With a scar of 10 and Wisdom of 50, the scar gains 15 (10 to 25) and Wisdom drops by 10
        // (50 to 40).
        Assert.Equal(25, SpiderSwordUtility.Stack(raider, SS_DefOf.SS_SwordScar));
        Assert.Equal(40, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));

        (holder, raider, _) = Strike(11, 60);
        // With a scar of 11 and Wisdom of 60, neither stack changes.
        Assert.Equal(11, SpiderSwordUtility.Stack(raider, SS_DefOf.SS_SwordScar));
        Assert.Equal(60, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));

        (holder, raider, _) = Strike(20, 50);
        // With a scar of 20, the holder moves to the cell just past the raider at (7,5), the
        // raider dies and loses its scar, and the next map update draws a single slash line.
        Assert.Equal(new IntVec3(8, 0, 5), holder.Position);
        Assert.True(raider.Dead);
        Assert.Null(raider.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_SwordScar));
        holder.Map.MapUpdate();
        Assert.Single(DrawnFrame.lines);
    }

    [Fact]
    public void RemnantThenLinkStrikeTheHostiles()
    {
        (Pawn holder, Pawn raider, Pawn[] others) = Strike(50, 50, 9, 10, 18);
        // After 12 ticks the holder stands next to the raider.
        TestGame.Tick(12);
        Assert.Equal(1, holder.Position.DistanceToSquared(raider.Position));
        TestGame.Tick(83);
        // On tick 95 the raider has taken only 1.5.
        Assert.Equal(1.5f, TestGame.Injuries(raider), 3);
        TestGame.Tick(1);
        // On tick 96 the raider takes 150 more, as do the raiders at x 9 and 10, while the raider
        // at x 18 is untouched. Wisdom rises from 50 to 70.
        Assert.Equal(new[] { 151.5f, 150f, 150f, 0f }, others.Prepend(raider).Select(TestGame.Injuries));
        Assert.Equal(70, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));

        (holder, raider, others) = Strike(50, 70, 10, 18);
        // Starting from Wisdom 70, the raider at x 10 is held in a 180-tick cooldown stance. When
        // it ends, that raider and the struck one are dead while the raider at x 18 lives, and
        // Wisdom falls to 10.
        Assert.Equal(180, Assert.IsType<Stance_Cooldown>(others[0].stances.curStance).ticksLeft);
        TestGame.Tick(180);
        Assert.True(raider.Dead && others[0].Dead);
        Assert.False(others[1].Dead);
        Assert.Equal(10, SpiderSwordUtility.Stack(holder, SS_DefOf.SS_Wisdom));
    }
}

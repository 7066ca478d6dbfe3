/*
 * Job 4: Cheon Sal's cast through the ability, and the order of its refusal reasons.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.Sound;
using Xunit;

namespace SpiderWebSword.Tests;

/// <summary>
/// Runs Cheon Sal end to end through the wielder's Ability object, and checks the order of refusal
/// reasons through SpiderSwordCombat.GetCheonSalDisabledReason. A cast moves the caster, marks the
/// target ally so it fades and is removed, and adds stacks. After that, both the gizmo and
/// TryCheonSal report whichever reason currently blocks the ability.
/// </summary>
public class CheonSalTests
{
    [Fact]
    public void CastTeleportsBesideAnAllyThatFadesAway()
    {
        Map map = TestGame.NewMap();
        Pawn caster = TestGame.Wielder(map);
        Pawn ally = TestGame.Spawn(map, TestGame.Colony, 12, 5);
        ally.disabledWorkTags = WorkTags.Violent;
        Ability ability = caster.abilities.GetAbility(SS_DefOf.SS_CheonSalAbility);
        // The gizmo is enabled because an allied human that can serve as a target is on the map.
        Assert.False(ability.GizmoDisabled(out _));

        // The caster lands on the cell west of the ally at (12,5) and faces east toward it.
        Assert.True(ability.Activate(ally, ally));
        Assert.Equal(new IntVec3(11, 0, 5), caster.Position);
        Assert.Equal(Rot4.East.AsInt, caster.Rotation.AsInt);
        // The ally's 120-tick cooldown stance matches its fade: it still exists after 119 ticks
        // and is destroyed on tick 120.
        Assert.Equal(120, Assert.IsType<Stance_Cooldown>(ally.stances.curStance).ticksLeft);
        Assert.Contains(map.spawnedThings, thing => thing.def == SS_DefOf.SS_Mote_SwordPath);
        Assert.Same(SS_DefOf.SS_Sound_WisdomHit, SoundStarter.played.Last().def);
        // One cast adds one Entanglement and one Torn Butterfly.
        Assert.Equal(1, SpiderSwordUtility.Stack(caster, SS_DefOf.SS_Entanglement));
        Assert.Equal(1, SpiderSwordUtility.Stack(caster, SS_DefOf.SS_TornButterfly));

        TestGame.Tick(119);
        Assert.False(ally.Destroyed);
        Assert.True(ability.GizmoDisabled(out string reason));
        // With 60 ticks shown as 1 second, the cooldown still has about 30 ticks left here. By 150
        // ticks in, the cooldown reason has given way to the target reason.
        Assert.Equal("Tiansha cooldown: 0.5 seconds", reason);
        TestGame.Tick(1);
        Assert.True(ally.Destroyed);
        TestGame.Tick(30);
        Assert.True(ability.GizmoDisabled(out reason));
        Assert.Equal("There are no allied human targets.", reason);
        Assert.False(ability.Activate(caster, caster));
        // TryCheonSal posts the current refusal reason as a live message.
        SpiderSwordCombat.TryCheonSal(caster);
        Assert.Equal(reason, Messages.liveMessages.Last().text);
    }

    [Fact]
    public void FirstFailingReasonWins()
    {
        Map map = TestGame.NewMap();
        Pawn caster = TestGame.Spawn(map, TestGame.Colony, 5, 5);
        string Reason() => SpiderSwordCombat.GetCheonSalDisabledReason(caster);

        Assert.Equal("The Blade of the House of Spiders must be equipped.", Reason());
        caster.equipment.AddEquipment(TestGame.Sword());
        SpiderSwordUtility.GameComp().StartCheonSalCooldown(caster, 60);
        SpiderSwordUtility.SetStack(caster, SS_DefOf.SS_Entanglement, 9);
        // Entanglement at 9 outranks the running cooldown, which only shows once Entanglement
        // drops to 8.
        Assert.Equal("Entanglement is already at 9.", Reason());
        SpiderSwordUtility.SetStack(caster, SS_DefOf.SS_Entanglement, 8);
        Assert.Equal("Tiansha cooldown: 1 seconds", Reason());
        TestGame.Tick(60);
        Assert.Equal("There are no allied human targets.", Reason());
        Pawn ally = TestGame.Spawn(map, TestGame.Colony, 7, 7);
        Assert.Null(Reason());
        // A pawn that is fading away no longer counts as a target.
        SpiderSwordUtility.GameComp().StartFadeAndRemove(ally, 100);
        Assert.Equal("There are no allied human targets.", Reason());
        // A caster that is off the map gets the map reason rather than the target reason, so the
        // map check comes first.
        caster.DeSpawn();
        Assert.Equal("The user is not on a map.", Reason());
    }
}

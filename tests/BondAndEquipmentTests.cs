/*
 * Jobs 2 and 3: the bond comp's upkeep every 60 ticks, its save and load, and the equipment rules.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace SpiderWebSword.Tests;

/// <summary>
/// Checks the sword's bond component and its equipment guards on maps built by TestGame. Each test
/// makes a fresh map with a wielder, then ticks time, spawns pawns or calls equipment methods, and
/// asserts on hediffs, abilities and live messages. The upkeep test also writes the sword to a
/// temporary file through Scribe and loads it into a new sword, so it checks that the bond survives
/// a save and load.
/// </summary>
public class BondAndEquipmentTests
{
    [Fact]
    public void UpkeepRestoresBuffsAndFollowsBlockingAllies()
    {
        Map map = TestGame.NewMap();
        Pawn wielder = TestGame.Wielder(map);
        ThingWithComps sword = wielder.equipment.Primary;
        // Clearing hediffs and abilities lets the test see exactly what upkeep puts back.
        wielder.health.hediffSet.hediffs.Clear();
        wielder.abilities.abilities.Clear();

        // After 59 ticks upkeep has not run yet, so nothing has been restored.
        TestGame.Tick(59);
        Assert.Empty(wielder.health.hediffSet.hediffs);
        // The 60th tick runs upkeep.
        TestGame.Tick(1);
        // Upkeep brings Entanglement and Wisdom back at severity 0 instead of leaving them absent.
        Assert.Equal(0f, wielder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_Entanglement).Severity);
        Assert.Equal(0f, wielder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_Wisdom).Severity);
        Assert.NotNull(wielder.abilities.GetAbility(SS_DefOf.SS_CheonSalAbility));
        // On the next 60-tick pass, Torn Butterfly's severity follows Entanglement, so it becomes
        // 4.
        SpiderSwordUtility.SetStack(wielder, SS_DefOf.SS_Entanglement, 4);
        TestGame.Tick(60);
        Assert.Equal(4f, wielder.health.hediffSet.GetFirstHediffOfDef(SS_DefOf.SS_TornButterfly).Severity);

        // A colony pawn counts as a blocking ally (see the next test), so the pass at tick 180
        // takes Torn Butterfly away.
        Pawn ally = TestGame.Spawn(map, TestGame.Colony, 8, 8);
        TestGame.Tick(60);
        Assert.False(SpiderSwordUtility.HasTornButterfly(wielder));

        string path = Path.GetTempFileName();
        Scribe.SaveToFile(path, sword);
        ThingWithComps loaded = TestGame.Sword();
        Scribe.LoadFromFile(path, loaded);
        // The loaded sword is still bound to the same wielder and still refuses the ally.
        Assert.True(SpiderSwordUtility.GetBondComp(loaded).IsBoundTo(wielder));
        Assert.False(SpiderSwordUtility.GetBondComp(loaded).CanBindOrUse(ally));
        // The saved text holds the wielder's short label.
        Assert.Contains(wielder.LabelShort, File.ReadAllText(path));
    }

    [Fact]
    public void BlockingAlliesAreSameFactionFightersOnly()
    {
        Map map = TestGame.NewMap();
        Pawn wielder = TestGame.Wielder(map);
        // A same-faction pawn with violence disabled and a pawn of another faction do not count as
        // blocking allies.
        Pawn pacifist = TestGame.Spawn(map, TestGame.Colony, 1, 1);
        pacifist.disabledWorkTags = WorkTags.Violent;
        TestGame.Spawn(map, TestGame.Raiders, 2, 2);
        Assert.False(SpiderSwordUtility.HasBlockingAlly(wielder));

        // A colony wolf counts as a blocking ally.
        Pawn wolf = TestGame.Spawn(map, TestGame.Colony, 3, 3, "Wolf");
        Assert.True(SpiderSwordUtility.HasBlockingAlly(wielder));
        wolf.Destroy();
        // A mech counts even with violence disabled, so the violence rule does not apply to it;
        // once it is dead it no longer counts.
        Pawn mech = TestGame.Spawn(map, TestGame.Colony, 3, 3, "Mech");
        mech.disabledWorkTags = WorkTags.Violent;
        Assert.True(SpiderSwordUtility.HasBlockingAlly(wielder));
        mech.Kill(null);
        Assert.False(SpiderSwordUtility.HasBlockingAlly(wielder));
    }

    [Fact]
    public void SwordStaysBoundAndEquipped()
    {
        Map map = TestGame.NewMap();
        Pawn wielder = TestGame.Wielder(map);
        ThingWithComps sword = wielder.equipment.Primary;
        Assert.True(SpiderSwordUtility.GetBondComp(sword).IsBoundTo(wielder));
        Assert.NotNull(wielder.abilities.GetAbility(SS_DefOf.SS_CheonSalAbility));
        Assert.True(SpiderSwordUtility.HasTornButterfly(wielder));

        // Equipping any other weapon is refused with a message, and the knife never enters the
        // wielder's equipment.
        ThingWithComps knife = (ThingWithComps)ThingMaker.MakeThing(TestGame.Def<ThingDef>("MeleeWeapon_Knife"));
        wielder.equipment.AddEquipment(knife);
        Assert.Equal("The Blade of the House of Spiders cannot be unequipped.", Messages.liveMessages.Last().text);
        Assert.DoesNotContain(knife, wielder.equipment.AllEquipmentListForReading);

        // Dropping, moving to a container, removing and destroying all leave the sword equipped
        // and intact.
        Assert.False(wielder.equipment.TryDropEquipment(sword, out ThingWithComps dropped, wielder.Position));
        Assert.Null(dropped);
        Assert.False(wielder.equipment.TryTransferEquipmentToContainer(sword, new ThingOwner()));
        wielder.equipment.Remove(sword);
        wielder.equipment.DestroyEquipment(sword);
        Assert.Same(sword, wielder.equipment.Primary);
        Assert.False(sword.Destroyed);

        // A second pawn cannot take the bound sword.
        Pawn other = TestGame.Spawn(map, TestGame.Raiders, 9, 9);
        other.equipment.AddEquipment(sword);
        Assert.Equal("This blade is already bound to another wielder.", Messages.liveMessages.Last().text);
        Assert.Null(other.equipment.Primary);

        // The same knife on an unbound pawn drops and is destroyed as usual, so the guards apply
        // only to the sword.
        other.equipment.AddEquipment(knife);
        Assert.True(other.equipment.TryDropEquipment(knife, out dropped, other.Position));
        Assert.True(dropped.Spawned);
        other.equipment.AddEquipment(knife);
        other.equipment.DestroyEquipment(knife);
        Assert.True(knife.Destroyed);
    }
}

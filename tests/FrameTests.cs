/*
 * Jobs 10, 11 and 12: melee verbs with the sword, the game component's schedule, cooldowns and
 * fading, kept across a save and load, and the map component's slash lines, read off a drawn frame.
 */
using System.IO;
using System.Linq;
using Verse;
using Xunit;

namespace SpiderWebSword.Tests;

/// <summary>
/// Checks per-tick and per-frame services. These are how the sword narrows melee verbs, how
/// SpiderSwordGameComponent runs scheduled actions, cooldowns and fades and carries them through a
/// save and load, and what a map update records in DrawnFrame for fading pawns and slash lines.
/// </summary>
public class FrameTests
{
    [Fact]
    public void SwordNarrowsTheMeleeVerbs()
    {
        Map map = TestGame.NewMap();
        Pawn holder = TestGame.Wielder(map);
        Pawn knifer = TestGame.Spawn(map, TestGame.Colony, 9, 9);
        knifer.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(TestGame.Def<ThingDef>("MeleeWeapon_Knife")));
        // As a control, a knife wielder has 2 melee verbs available.
        Assert.Equal(2, knifer.meleeVerbs.GetUpdatedAvailableVerbsList(false).Count);

        // With the sword, every available verb comes from the sword, there are still 2, and the
        // verb chosen against a target is a sword verb as well.
        Assert.All(holder.meleeVerbs.GetUpdatedAvailableVerbsList(false), entry => Assert.Same(holder.equipment.Primary, entry.verb.EquipmentSource));
        Assert.Equal(2, holder.meleeVerbs.GetUpdatedAvailableVerbsList(false).Count);
        Assert.Same(holder.equipment.Primary, holder.meleeVerbs.TryGetMeleeVerb(knifer).EquipmentSource);
    }

    [Fact]
    public void ScheduleRunsWhenDueAndCooldownCountsDown()
    {
        TestGame.NewMap();
        SpiderSwordGameComponent comp = SpiderSwordUtility.GameComp();
        int ranAt = 0;
        // The new game starts at tick 0, so an action due in 3 ticks records tick 3.
        comp.Schedule(3, () => ranAt = Find.TickManager.TicksGame);
        Pawn pawn = PawnGenerator.GeneratePawn(TestGame.Def<ThingDef>("Human"), TestGame.Colony);
        comp.StartCheonSalCooldown(pawn, 10);
        TestGame.Tick(4);
        Assert.Equal(3, ranAt);
        // After 4 ticks, 10 − 4 = 6 ticks of cooldown remain.
        Assert.Equal(6, comp.CheonSalCooldownTicksRemaining(pawn));
        TestGame.Tick(20);
        // After 24 ticks the remaining cooldown stops at 0 rather than going negative.
        Assert.Equal(0, comp.CheonSalCooldownTicksRemaining(pawn));
    }

    [Fact]
    public void CooldownAndFadeSurviveSaveAndLoad()
    {
        Map map = TestGame.NewMap();
        Pawn fading = TestGame.Spawn(map, TestGame.Colony, 3, 3);
        SpiderSwordGameComponent comp = SpiderSwordUtility.GameComp();
        comp.StartCheonSalCooldown(fading, 100);
        comp.StartFadeAndRemove(fading, 10);
        string path = Path.GetTempFileName();
        Scribe.SaveToFile(path, comp);
        // The loaded component replaces the original in the game's component list before loading,
        // so later ticks run the loaded one.
        SpiderSwordGameComponent loaded = new SpiderSwordGameComponent(Current.Game);
        Current.Game.components[Current.Game.components.IndexOf(comp)] = loaded;
        Scribe.LoadFromFile(path, loaded);
        // No ticks passed across the save, so all 100 ticks remain, and the 10-tick fade finishes
        // after the load.
        Assert.Equal(100, loaded.CheonSalCooldownTicksRemaining(fading));
        TestGame.Tick(10);
        Assert.True(fading.Destroyed);
    }

    [Fact]
    public void FadingPawnIsDrawnFainterThenVanishes()
    {
        Map map = TestGame.NewMap();
        Pawn fading = TestGame.Spawn(map, TestGame.Colony, 3, 3);
        Pawn other = TestGame.Spawn(map, TestGame.Colony, 6, 6);
        SpiderSwordUtility.GameComp().StartFadeAndRemove(fading, 1000);
        TestGame.Tick(250);
        map.MapUpdate();
        // 250 ticks into a 1000-tick fade, the pawn is drawn at alpha 0.75 (1 − 250/1000), while
        // other pawns keep alpha 1.
        Assert.Equal(0.75f, DrawnFrame.pawns.Single(parms => parms.pawn == fading).tint.a, 4);
        Assert.Equal(1f, DrawnFrame.pawns.Single(parms => parms.pawn == other).tint.a);
        Assert.Contains("path " + fading.ThingID, DrawnFrame.overlays);

        // At tick 999 the pawn and its path overlay are no longer drawn, and it is destroyed on
        // tick 1000.
        TestGame.Tick(749);
        map.MapUpdate();
        Assert.DoesNotContain(DrawnFrame.pawns, parms => parms.pawn == fading);
        Assert.DoesNotContain("path " + fading.ThingID, DrawnFrame.overlays);
        TestGame.Tick(1);
        Assert.True(fading.Destroyed);
    }

    [Fact]
    public void SlashLineFadesFromCellCentreToCellCentre()
    {
        Map map = TestGame.NewMap();
        map.GetComponent<SpiderSwordMapComponent>().AddSlashLine(new IntVec3(1, 0, 1), new IntVec3(4, 0, 2));
        TestGame.Tick(60);
        map.MapUpdate();
        DrawnLine line = Assert.Single(DrawnFrame.lines);
        // The endpoints sit at cell centres, each cell corner plus 0.5, so (1,1) and (4,2) become
        // (1.5,1.5) and (4.5,2.5).
        Assert.Equal((1.5f, 1.5f, 4.5f, 2.5f), (line.A.x, line.A.z, line.B.x, line.B.z));
        // The line is at half alpha after 60 ticks and gone after 120.
        Assert.Equal(0.5f, line.color.a, 4);
        TestGame.Tick(60);
        map.MapUpdate();
        Assert.Empty(DrawnFrame.lines);
    }
}

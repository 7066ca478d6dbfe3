/*
 * Starts the stand-in game from the repository's mod folder once per test run, as the game loads
 * the mod, and gives each test a new game with one map and pawns on it.
 */
using System.IO;
using System.Linq;
using RimWorld;
using SpiderWebSword;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiderWebSword.Tests;

internal static class TestGame
{
    public static readonly Faction Colony = new Faction("colony");
    public static readonly Faction Raiders = new Faction("raiders");

    static TestGame()
    {
        // The mod assembly that the tests reference is the one built into Assemblies/; naming it
        // here loads it first, so that start-up finds it loaded and uses the same types.
        _ = typeof(SS_DefOf).Assembly;
        string root = System.AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "About", "About.xml")))
        {
            root = Path.GetDirectoryName(root);
        }

        LoadedModManager.LoadMod(root);
        Colony.SetHostileTo(Raiders);
    }

    public static T Def<T>(string defName) where T : Def => DefDatabase<T>.GetNamed(defName);

    public static Map NewMap()
    {
        Current.Game = new Game();
        Map map = new Map(20, 20, Def<TerrainDef>("Soil"));
        map.terrainGrid.SetTerrain(new IntVec3(10, 0, 2), Def<TerrainDef>("Mud"));
        return map;
    }

    public static Pawn Spawn(Map map, Faction faction, int x, int z, string race = "Human")
    {
        Pawn pawn = PawnGenerator.GeneratePawn(Def<ThingDef>(race), faction, race + x + "_" + z);
        GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), map);
        return pawn;
    }

    public static ThingWithComps Sword() => (ThingWithComps)ThingMaker.MakeThing(SS_DefOf.SS_SpiderWebSword);

    /// <summary>
    /// A colonist on its own at (5, 5) who has equipped the sword.
    /// </summary>
    public static Pawn Wielder(Map map)
    {
        Pawn pawn = Spawn(map, Colony, 5, 5);
        pawn.equipment.AddEquipment(Sword());
        return pawn;
    }

    public static void Tick(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            Find.TickManager.DoSingleTick();
        }
    }

    public static void Damage(Pawn victim, string damageDef, float amount, Pawn instigator)
    {
        victim.TakeDamage(new DamageInfo(Def<DamageDef>(damageDef), amount, 0f, -1f, instigator, null, null, DamageInfo.SourceCategory.ThingOrUnknown, victim));
    }

    public static float Injuries(Pawn pawn) => pawn.health.hediffSet.hediffs.OfType<Hediff_Injury>().Sum(injury => injury.Severity);
}

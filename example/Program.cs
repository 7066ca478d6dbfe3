/*
 * Plays the mod in the stand-in game: starts the game from the repository's mod folder, gives a
 * colonist the sword on a map with an ally and hostiles, ticks, strikes in melee, casts Cheon Sal
 * and prints what the mod's code made of it. The game's part is all this program does.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

// Walks up from the build folder to the mod's root and loads the mod. It then builds a 20 by 20
// soil map with a colonist, an ally and seven hostile mechs, and runs the mod through equipping,
// ability use and melee, printing what comes back. The pawns and the map are shared by every step,
// so the order matters. The equip, the Cheon Sal cast and the ticks all come before the melee
// loop, which reads the wielder's hediffs as they stand after them.
string root = AppContext.BaseDirectory;
// Climbs one parent folder at a time until one holds About/About.xml; if no ancestor has it, root
// ends as null and Path.Combine throws.
while (!File.Exists(Path.Combine(root, "About", "About.xml")))
{
    root = Path.GetDirectoryName(root);
}

Console.WriteLine("Loaded mod: " + LoadedModManager.LoadMod(root).name);
Faction colony = new Faction("colony");
Faction raiders = new Faction("raiders");
colony.SetHostileTo(raiders);
Current.Game = new Game();
Map map = new Map(20, 20, DefDatabase<TerrainDef>.GetNamed("Soil"));
ThingDef human = DefDatabase<ThingDef>.GetNamed("Human");
Pawn Spawn(Faction faction, int x, int z, string name) => (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(human, faction, name), new IntVec3(x, 0, z), map);
string Hediffs(Pawn pawn) => string.Join(", ", pawn.health.hediffSet.hediffs.Select(hediff => hediff.Label));
void Tick(int ticks)
{
    for (int i = 0; i < ticks; i++)
    {
        Find.TickManager.DoSingleTick();
    }
}

Pawn wielder = Spawn(colony, 5, 5, "Yeon");
Pawn ally = Spawn(colony, 12, 5, "Ari");
ThingDef mech = DefDatabase<ThingDef>.GetNamed("Mech");
// Seven mechs stand in a row at x 6 to 12, z 7, two cells north of the wielder at (5, 5).
Pawn[] hostiles = Enumerable.Range(0, 7).Select(i => (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(mech, raiders, "Mech" + i), new IntVec3(6 + i, 0, 7), map)).ToArray();
wielder.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("SS_SpiderWebSword")));
// Pawn.Tick also ticks equipment whose def ticks normally, so these 60 ticks give the sword's own
// tick a chance to run.
Tick(60);
Console.WriteLine($"{wielder.LabelShort} wields {wielder.equipment.Primary.LabelShort}: {Hediffs(wielder)}");

wielder.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("MeleeWeapon_Knife")));
// Last throws if no message has been posted by this point.
Console.WriteLine("Equip a knife: " + Messages.liveMessages.Last().text);

// Single throws unless the wielder holds exactly one ability here.
Ability cheonSal = wielder.abilities.abilities.Single();
// The ally is passed as both target and destination; Activate returns false and applies nothing
// when any comp refuses them.
Console.WriteLine($"Cheon Sal on {ally.LabelShort} from {wielder.Position}: cast {cheonSal.Activate(ally, ally)}, now at {wielder.Position} facing {wielder.Rotation}");
Console.WriteLine($"Sword-path motes: {map.spawnedThings.Count(thing => thing.def.defName == "SS_Mote_SwordPath")}");
Tick(120);
Console.WriteLine($"{ally.LabelShort} faded away: {ally.Destroyed}");
// The reason stays null when no comp disables the gizmo, so the next line then prints only its
// prefix.
cheonSal.GizmoDisabled(out string reason);
Console.WriteLine("Cheon Sal again: " + reason);
Tick(60);
Console.WriteLine($"{wielder.LabelShort}: {Hediffs(wielder)}");

foreach (Pawn hostile in hostiles)
{
    // Strikes repeat until the hostile dies, so a hostile that never dies keeps this loop running.
    while (!hostile.Dead)
    {
        // Damage is read as the change in summed injury severity, e.g. 20 before and 35 after
        // gives 15; a hediff removed during the strike lowers the figure.
        float before = hostile.health.hediffSet.hediffs.OfType<Hediff_Injury>().Sum(injury => injury.Severity);
        // The verb is picked at random among the body's tool verbs and the primary weapon's tool
        // verbs.
        wielder.meleeVerbs.TryGetMeleeVerb(hostile).TryStartCastOn(hostile);
        float dealt = hostile.health.hediffSet.hediffs.OfType<Hediff_Injury>().Sum(injury => injury.Severity) - before;
        Tick(30);
        map.MapUpdate();
        int afterimages = map.spawnedThings.Count(thing => thing.def.defName == "SS_Mote_SwordScarAfterimage");
        Console.WriteLine($"  hit {hostile.LabelShort} for {dealt:0.#}: {Hediffs(hostile)}{(hostile.Dead ? " - dead" : "")}; {Hediffs(wielder)} at {wielder.Position}; {afterimages} afterimages, {DrawnFrame.lines.Count} slash lines");
    }
}

// First throws if the wielder has no hediff whose defName is SS_TornButterfly.
Console.WriteLine(wielder.health.hediffSet.hediffs.First(hediff => hediff.def.defName == "SS_TornButterfly").TipStringExtra);

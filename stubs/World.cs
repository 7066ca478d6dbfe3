/*
 * Stands in for the game's world: the game and its tick manager, maps with terrain, spawned
 * things, comps and motes, factions, messages, sounds, text helpers, random numbers and a frame
 * draw that records what was drawn so that a caller can read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.Sound;

namespace Verse
{
    public enum DestroyMode
    {
        Vanish,
        KillFinalize,
    }

    [Flags]
    public enum WorkTags
    {
        None = 0,
        Violent = 1,
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);

        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);

        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);

        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;

        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);

        public override int GetHashCode() => (x * 397) ^ (z * 31) ^ y;

        public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);

        public float DistanceTo(IntVec3 b) => (float)Math.Sqrt(DistanceToSquared(b));

        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Rot4
    {
        public int AsInt;

        public static Rot4 North => new Rot4 { AsInt = 0 };

        public static Rot4 East => new Rot4 { AsInt = 1 };

        public static Rot4 South => new Rot4 { AsInt = 2 };

        public static Rot4 West => new Rot4 { AsInt = 3 };

        /// <summary>
        /// The side that a step of this offset mostly goes towards.
        /// </summary>
        public static Rot4 FromIntVec3(IntVec3 offset)
        {
            if (Math.Abs(offset.x) > Math.Abs(offset.z))
            {
                return offset.x > 0 ? East : West;
            }

            return offset.z >= 0 ? North : South;
        }

        public override string ToString() => new[] { "North", "East", "South", "West" }[AsInt];
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public Thing Thing => thingInt;

        public IntVec3 Cell => thingInt?.Position ?? cellInt;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
    }

    public struct TargetInfo
    {
        public TargetInfo(Thing thing)
        {
            Thing = thing;
            Cell = thing.Position;
            Map = thing.Map;
        }

        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false)
        {
            Thing = null;
            Cell = cell;
            Map = map;
        }

        public Thing Thing { get; }

        public IntVec3 Cell { get; }

        public Map Map { get; }
    }

    public class Gizmo
    {
    }

    public class Thing : IExposable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public Rot4 Rotation;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private Faction factionInt;
        private bool destroyed;

        public virtual IntVec3 Position
        {
            get => positionInt;
            set => positionInt = value;
        }

        public IntVec3 PositionHeld => Position;

        public Map Map => mapInt;

        public Map MapHeld => mapInt;

        public bool Spawned => mapInt != null;

        public bool Destroyed => destroyed;

        public Faction Faction => factionInt;

        public string ThingID => def.defName + thingIDNumber;

        public virtual string LabelShort => def.label;

        public virtual Vector3 DrawPos => Position.ToVector3Shifted();

        public void SetFaction(Faction newFaction)
        {
            factionInt = newFaction;
        }

        public virtual void PostMake()
        {
        }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.spawnedThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // A thing that is not spawned has no map in this stub, so this line throws; the game
            // logs an error for despawning an unspawned thing and returns instead.
            mapInt.spawnedThings.Remove(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second destroy returns silently here, while the game logs an error when asked to
            // destroy a thing that is already destroyed.
            if (destroyed)
            {
                return;
            }

            if (Spawned)
            {
                DeSpawn(mode);
            }

            destroyed = true;
        }

        public virtual void Tick()
        {
        }

        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            return destroyed ? new DamageWorker.DamageResult() : dinfo.Def.Worker.Apply(dinfo, this);
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
        }
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();

        public T TryGetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void Tick()
        {
            foreach (ThingComp comp in comps)
            {
                comp.CompTick();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (ThingComp comp in comps)
            {
                comp.PostExposeData();
            }
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void CompTick()
        {
        }

        public virtual void PostExposeData()
        {
        }

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield break;
        }
    }

    public static class ThingMaker
    {
        private static int nextThingID = 1;

        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            // The stuff argument is ignored, so the made thing carries no stuff, unlike the game,
            // which gives the thing the stuff it was passed.
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = nextThingID++;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            // Nothing is checked before spawning in this stub, so an out-of-bounds cell is
            // accepted; the game refuses to spawn out of bounds and logs an error.
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }
    }

    /// <summary>
    /// A short-lived visual thing. An attached mote follows its target; one whose def needs
    /// maintenance dies on the first tick that nothing maintained it, and others die after their
    /// solid time.
    /// </summary>
    public abstract class Mote : Thing
    {
        public Vector3 exactPosition;
        public float exactRotation;
        private Thing link;
        private Vector3 attachOffset;
        private int spawnedTick;
        private int lastMaintainTick;

        public override Vector3 DrawPos => exactPosition;

        public Thing AttachedTo => link;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            exactPosition = Position.ToVector3Shifted();
            spawnedTick = lastMaintainTick = Find.TickManager.TicksGame;
        }

        public void Attach(TargetInfo a, Vector3 offset, bool updateOffsetToMatchTargetRotation = false)
        {
            link = a.Thing;
            attachOffset = offset;
            exactPosition = link.DrawPos + offset;
        }

        public void Maintain()
        {
            lastMaintainTick = Find.TickManager.TicksGame;
        }

        public override void Tick()
        {
            int now = Find.TickManager.TicksGame;
            // Only the def's solid time counts towards a mote's life in this stub; the game's
            // motes also live through their fade-in and fade-out time before they are destroyed.
            bool expired = def.mote.needsMaintenance ? now - lastMaintainTick > 1 : now - spawnedTick >= def.mote.solidTime * 60f;
            if (expired || (link != null && !link.Spawned))
            {
                Destroy();
                return;
            }

            if (link != null)
            {
                exactPosition = link.DrawPos + attachOffset;
            }
        }
    }

    public class MoteAttached : Mote
    {
    }

    public class MoteThrown : Mote
    {
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing a, Thing b)
        {
            // Either side without a faction makes this false in this stub, whereas the game also
            // counts some unfactioned things, such as manhunting animals, as hostile.
            return a.Faction != null && b.Faction != null && a.Faction.HostileTo(b.Faction);
        }
    }

    public sealed class TerrainGrid
    {
        private readonly Map map;
        private readonly TerrainDef[] grid;

        public TerrainGrid(Map map, TerrainDef terrain)
        {
            this.map = map;
            grid = Enumerable.Repeat(terrain, map.Size.x * map.Size.z).ToArray();
        }

        public TerrainDef TerrainAt(IntVec3 c) => grid[c.z * map.Size.x + c.x];

        public void SetTerrain(IntVec3 c, TerrainDef terrain)
        {
            grid[c.z * map.Size.x + c.x] = terrain;
        }
    }

    public sealed class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public List<Pawn> AllPawnsSpawned => map.spawnedThings.OfType<Pawn>().ToList();
    }

    public sealed class Map
    {
        public readonly IntVec3 Size;
        public readonly List<Thing> spawnedThings = new List<Thing>();
        public readonly MapPawns mapPawns;
        public readonly TerrainGrid terrainGrid;
        public readonly List<MapComponent> components;

        /// <summary>
        /// Makes a map covered with one terrain, with one instance of every MapComponent subclass,
        /// and adds it to the current game.
        /// </summary>
        public Map(int sizeX, int sizeZ, TerrainDef terrain)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
            mapPawns = new MapPawns(this);
            terrainGrid = new TerrainGrid(this, terrain);
            components = GenTypes.AllTypes
                .Where(type => type.IsSubclassOf(typeof(MapComponent)) && !type.IsAbstract)
                .Select(type => (MapComponent)Activator.CreateInstance(type, this))
                .ToList();
            Current.Game.Maps.Add(this);
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Draws one frame: the map components, then every spawned pawn at its draw position.
        /// </summary>
        public void MapUpdate()
        {
            DrawnFrame.Clear();
            components.ForEach(component => component.MapComponentDraw());
            foreach (Pawn pawn in mapPawns.AllPawnsSpawned)
            {
                pawn.Drawer.renderer.RenderPawnAt(pawn.DrawPos);
            }
        }
    }

    public abstract class MapComponent
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void MapComponentTick()
        {
        }

        public virtual void MapComponentDraw()
        {
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public sealed class Game
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly List<Map> Maps = new List<Map>();
        public readonly List<GameComponent> components;

        /// <summary>
        /// Holds one instance of every GameComponent subclass in the loaded assemblies.
        /// </summary>
        public Game()
        {
            components = GenTypes.AllTypes
                .Where(type => type.IsSubclassOf(typeof(GameComponent)) && !type.IsAbstract)
                .Select(type => (GameComponent)Activator.CreateInstance(type, this))
                .ToList();
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
    }

    public static class Current
    {
        public static Game Game { get; set; }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
    }

    public sealed class TickManager
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;

        /// <summary>
        /// Advances one tick: game components, then map components, then every spawned thing whose
        /// def ticks.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGameInt++;
            Current.Game.components.ForEach(component => component.GameComponentTick());
            foreach (Map map in Current.Game.Maps)
            {
                map.components.ForEach(component => component.MapComponentTick());
                foreach (Thing thing in map.spawnedThings.ToList())
                {
                    // Only things whose def ticks Normal are ticked here, so Rare and Long tickers
                    // never tick in this stub; the game ticks those too, at longer intervals.
                    if (thing.Spawned && thing.def.tickerType == TickerType.Normal)
                    {
                        thing.Tick();
                    }
                }
            }
        }
    }

    public sealed class LookTargets
    {
        public readonly List<Thing> targets = new List<Thing>();

        public static implicit operator LookTargets(Thing thing) => new LookTargets { targets = { thing } };
    }

    public sealed class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
    }

    public static class Messages
    {
        /// <summary>
        /// Every message shown, oldest first.
        /// </summary>
        public static readonly List<Message> liveMessages = new List<Message>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            liveMessages.Add(new Message { text = text, def = def, lookTargets = lookTargets });
        }
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static NamedArgument Named(this object arg, string label) => new NamedArgument { arg = arg, label = label };

        /// <summary>
        /// No language files are loaded, so every key comes back untranslated, as the game gives it.
        /// </summary>
        public static string Translate(this string key, params NamedArgument[] args) => key;

        /// <summary>
        /// Sixty ticks make a second at normal speed.
        /// </summary>
        public static string ToStringTicksToPeriod(this int numTicks) => $"{numTicks / 60f:0.#} seconds";
    }

    public static class Rand
    {
        private static System.Random random = new System.Random();

        public static int Seed
        {
            set => random = new System.Random(value);
        }

        public static float Value => (float)random.NextDouble();

        public static float Range(float min, float max) => min + Value * (max - min);

        /// <summary>
        /// A max below min throws from System.Random in this stub, whereas the game's Rand.Range
        /// for ints gives min whenever max is not above it.
        /// </summary>
        public static int Range(int min, int max) => random.Next(min, max);

        public static bool Chance(float chance) => Value < chance;

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            // An empty source makes this index throw in this stub; the game logs a warning for a
            // random element from an empty collection and returns the default value.
            return list[Range(0, list.Count)];
        }
    }

    public static class GridsUtility
    {
        public static TerrainDef GetTerrain(this IntVec3 c, Map map) => map.terrainGrid.TerrainAt(c);

        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && c.GetTerrain(map).passability != Traversability.Impassable;
    }

    public static class Vector3Utility
    {
        /// <summary>
        /// The compass angle of the vector on the ground plane: 0 along +z, 90 along +x.
        /// </summary>
        public static float AngleFlat(this Vector3 v)
        {
            float angle = (float)(Math.Atan2(v.x, v.z) * 180.0 / Math.PI);
            return angle < 0f ? angle + 360f : angle;
        }
    }

    public struct DrawnLine
    {
        public Vector3 A;
        public Vector3 B;
        public float width;
        public Color color;
    }

    /// <summary>
    /// What the last frame drew: lines, pawns with their draw parameters, and overlays by name.
    /// </summary>
    public static class DrawnFrame
    {
        public static readonly List<DrawnLine> lines = new List<DrawnLine>();
        public static readonly List<PawnDrawParms> pawns = new List<PawnDrawParms>();
        public static readonly List<string> overlays = new List<string>();

        public static void Clear()
        {
            lines.Clear();
            pawns.Clear();
            overlays.Clear();
        }
    }

    public static class GenDraw
    {
        public static void DrawLineBetween(Vector3 A, Vector3 B, float width, Material mat)
        {
            DrawnFrame.lines.Add(new DrawnLine { A = A, B = B, width = width, color = mat.color });
        }
    }

    public static class SolidColorMaterials
    {
        public static Material SimpleSolidColorMaterial(Color col) => new Material { color = col };
    }
}

namespace Verse.Sound
{
    public struct SoundInfo
    {
        public TargetInfo Maker;

        public static implicit operator SoundInfo(TargetInfo maker) => new SoundInfo { Maker = maker };
    }

    public static class SoundStarter
    {
        /// <summary>
        /// Every sound played, oldest first.
        /// </summary>
        public static readonly List<(SoundDef def, SoundInfo info)> played = new List<(SoundDef, SoundInfo)>();

        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info)
        {
            played.Add((soundDef, info));
        }
    }
}

namespace RimWorld
{
    public sealed class Faction
    {
        public string name;
        private readonly HashSet<Faction> hostileFactions = new HashSet<Faction>();

        public Faction(string name)
        {
            this.name = name;
        }

        public bool HostileTo(Faction other) => other != null && hostileFactions.Contains(other);

        /// <summary>
        /// Makes the two factions hostile to each other.
        /// </summary>
        public void SetHostileTo(Faction other)
        {
            hostileFactions.Add(other);
            other.hostileFactions.Add(this);
        }
    }
}

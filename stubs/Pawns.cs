/*
 * Stands in for the game's pawns: health and hediffs, damage, equipment and verbs, melee, abilities,
 * stances, stuns, pathing costs, rotation, rendering, the terrain move-speed stat part and fire.
 * The members that the mod patches are the real members that do this work, so each patch changes
 * what the game computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Verse
{
    public class BodyPartRecord
    {
    }

    public class Pawn : ThingWithComps
    {
        /// <summary>
        /// The short name; the label of the race when unnamed.
        /// </summary>
        public string name;
        public WorkTags disabledWorkTags;
        public Pawn_HealthTracker health;
        public Pawn_EquipmentTracker equipment;
        public Pawn_MeleeVerbs meleeVerbs;
        public Pawn_AbilityTracker abilities;
        public Pawn_StanceTracker stances;
        public Pawn_PathFollower pather;
        public Pawn_RotationTracker rotationTracker;
        public Pawn_DrawTracker Drawer;

        public RaceProperties RaceProps => def.race;

        public bool Dead => health.Dead;

        public override string LabelShort => name ?? base.LabelShort;

        public bool WorkTagIsDisabled(WorkTags w) => (disabledWorkTags & w) != 0;

        public override void PostMake()
        {
            base.PostMake();
            health = new Pawn_HealthTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            meleeVerbs = new Pawn_MeleeVerbs(this);
            abilities = new Pawn_AbilityTracker(this);
            stances = new Pawn_StanceTracker(this);
            pather = new Pawn_PathFollower(this);
            rotationTracker = new Pawn_RotationTracker(this);
            Drawer = new Pawn_DrawTracker(this);
        }

        public override void Tick()
        {
            base.Tick();
            stances.StanceTrackerTick();
            health.HealthTick();
            foreach (ThingWithComps eq in equipment.AllEquipmentListForReading.ToList())
            {
                if (eq.def.tickerType == TickerType.Normal)
                {
                    eq.Tick();
                }
            }
        }

        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            // resetTweenedPos is ignored here; the game also resets the drawn position when asked.
            if (endCurrentJob)
            {
                pather.StopDead();
            }
        }

        /// <summary>
        /// Each hediff hears of the death while the pawn is still on its map; then the pawn leaves it.
        /// </summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            // No corpse is made here, unlike the game, where a killed pawn leaves a Corpse on its
            // map.
            health.Dead = true;
            foreach (Hediff hediff in health.hediffSet.hediffs.ToList())
            {
                hediff.Notify_PawnDied(dinfo, exactCulprit);
            }

            if (Spawned)
            {
                DeSpawn(DestroyMode.KillFinalize);
            }
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(ThingDef race, Faction faction, string name = null)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(race);
            pawn.name = name;
            pawn.SetFaction(faction);
            return pawn;
        }
    }

    public class Pawn_HealthTracker
    {
        public readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Dead { get; internal set; }

        /// <summary>
        /// The pawn dies once its injuries add up to 100 points times its race's health scale.
        /// </summary>
        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
            // The game decides death through lethal severities and lost vital parts, not through
            // this sum of injury severities.
            if (!Dead && hediffSet.hediffs.OfType<Hediff_Injury>().Sum(injury => injury.Severity) >= 100f * pawn.RaceProps.baseHealthScale)
            {
                pawn.Kill(dinfo, hediff);
            }
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (hediffSet.hediffs.Remove(hediff))
            {
                hediff.PostRemoved();
            }
        }

        public void HealthTick()
        {
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                if (hediffSet.hediffs.Contains(hediff))
                {
                    hediff.Tick();
                    hediff.PostTick();
                }
            }
        }
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(hediff => hediff.def == def && (!mustBeVisible || hediff.Visible));

        public bool HasHediff(HediffDef def, bool mustBeVisible = false) => GetFirstHediffOfDef(def, mustBeVisible) != null;
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        private float severityInt;

        /// <summary>
        /// Kept within 0 and the def's maxSeverity.
        /// </summary>
        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = Mathf.Clamp(value, 0f, def.maxSeverity);
        }

        public virtual string Label => def.label;

        public virtual string TipStringExtra => "";

        public virtual bool Visible => def.everVisible;

        public float BleedRate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this is Hediff_Injury ? Severity * def.bleedRate : 0f;
        }

        public float BleedRateScaled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => this is Hediff_Injury ? Severity * def.bleedRate / pawn.RaceProps.baseHealthScale : 0f;
        }

        public virtual void Tick()
        {
        }

        public virtual void PostTick()
        {
        }

        public virtual void PostAdd(DamageInfo? dinfo)
        {
        }

        public virtual void PostRemoved()
        {
        }

        public virtual void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit)
        {
        }
    }

    public class HediffWithComps : Hediff
    {
    }

    public class Hediff_Injury : HediffWithComps
    {
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            // partRecord is ignored in this stub, so every hediff is whole-body; the game stores
            // the part on the hediff.
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            return hediff;
        }
    }

    public struct DamageInfo
    {
        public enum SourceCategory
        {
            ThingOrUnknown,
        }

        private float amountInt;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null, bool instigatorGuilty = true, bool spawnFilth = true)
        {
            // Armor penetration, angle, hit part, category, guilt and filth arguments are dropped
            // here, while the game's DamageInfo keeps them.
            Def = def;
            amountInt = amount;
            Instigator = instigator;
            Weapon = weapon;
            IntendedTarget = intendedTarget;
            IgnoreArmor = false;
        }

        public DamageDef Def { get; }

        public float Amount => amountInt;

        public Thing Instigator { get; }

        public ThingDef Weapon { get; }

        public Thing IntendedTarget { get; }

        public bool IgnoreArmor { get; private set; }

        public void SetAmount(float newAmount)
        {
            amountInt = newAmount;
        }

        public void SetIgnoreArmor(bool ignoreArmor)
        {
            IgnoreArmor = ignoreArmor;
        }
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
        }

        public DamageDef def;

        public virtual DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            return new DamageResult();
        }
    }

    public class DamageWorker_AddInjury : DamageWorker
    {
        /// <summary>
        /// Adds an injury of the damage's hediff, as severe as the damage, to a living pawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            DamageResult result = new DamageResult();
            if (thing is Pawn pawn && !pawn.Dead && dinfo.Amount > 0f)
            {
                Hediff injury = HediffMaker.MakeHediff(def.hediff, pawn);
                injury.Severity = dinfo.Amount;
                result.totalDamageDealt = injury.Severity;
                pawn.health.AddHediff(injury, null, dinfo);
            }

            return result;
        }
    }

    public class ThingOwner
    {
        private readonly List<Thing> innerList = new List<Thing>();

        public bool Contains(Thing item) => innerList.Contains(item);

        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            // Always accepts in this stub; the game's ThingOwner can refuse an item and then
            // returns false.
            innerList.Add(item);
            return true;
        }
    }

    public class Pawn_EquipmentTracker
    {
        public Pawn pawn;
        private readonly List<ThingWithComps> equipment = new List<ThingWithComps>();

        public Pawn_EquipmentTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public ThingWithComps Primary => equipment.FirstOrDefault();

        public List<ThingWithComps> AllEquipmentListForReading => equipment;

        /// <summary>
        /// Takes the item off the map and makes the pawn the caster of its verbs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEquipment(ThingWithComps newEq)
        {
            if (newEq.Spawned)
            {
                newEq.DeSpawn();
            }

            // Nothing stops a second weapon here: it goes after the first, and Primary stays the
            // first one. The game logs an error and refuses a second primary.
            equipment.Add(newEq);
            SetCaster(newEq, pawn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDropEquipment(ThingWithComps eq, out ThingWithComps resultingEq, IntVec3 pos, bool forbid = true)
        {
            resultingEq = null;
            if (!equipment.Contains(eq))
            {
                return false;
            }

            Remove(eq);
            resultingEq = (ThingWithComps)GenSpawn.Spawn(eq, pos, pawn.Map);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTransferEquipmentToContainer(ThingWithComps eq, ThingOwner container)
        {
            if (!equipment.Contains(eq))
            {
                return false;
            }

            Remove(eq);
            return container.TryAdd(eq);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove(ThingWithComps eq)
        {
            if (equipment.Remove(eq))
            {
                SetCaster(eq, null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyEquipment(ThingWithComps eq)
        {
            Remove(eq);
            eq.Destroy();
        }

        private static void SetCaster(ThingWithComps eq, Pawn caster)
        {
            eq.TryGetComp<CompEquippable>()?.AllVerbs.ForEach(verb => verb.caster = caster);
        }
    }

    public class CompEquippable : ThingComp
    {
        private List<Verb> verbs;

        /// <summary>
        /// One verb for each of the def's verbs, then one melee verb for each of its tools.
        /// </summary>
        public List<Verb> AllVerbs => verbs ??= parent.def.verbs
            .Select(props => Verb.Make(props.verbClass, props, null, parent))
            .Concat(Verb.MakeToolVerbs(parent.def.tools, parent))
            .ToList();

        public Verb PrimaryVerb => AllVerbs.FirstOrDefault();
    }

    public class Verb
    {
        public VerbProperties verbProps;
        public Tool tool;
        public Thing caster;
        private ThingWithComps equipmentSource;

        public ThingWithComps EquipmentSource => equipmentSource;

        public Thing Caster => caster;

        public Pawn CasterPawn => caster as Pawn;

        public static Verb Make(Type verbClass, VerbProperties props, Tool tool, ThingWithComps equipment)
        {
            Verb verb = (Verb)Activator.CreateInstance(verbClass);
            verb.verbProps = props;
            verb.tool = tool;
            verb.equipmentSource = equipment;
            return verb;
        }

        public static IEnumerable<Verb> MakeToolVerbs(List<Tool> tools, ThingWithComps equipment)
        {
            return tools.Select(tool => Make(typeof(Verb_MeleeAttack), null, tool, equipment));
        }

        public virtual bool TryStartCastOn(LocalTargetInfo castTarg)
        {
            return false;
        }
    }

    public class Verb_MeleeAttack : Verb
    {
        /// <summary>
        /// Strikes at once with the tool's power; the damage is the DamageDef named like the tool's
        /// first capacity, with the caster as instigator and the weapon's def.
        /// </summary>
        public override bool TryStartCastOn(LocalTargetInfo castTarg)
        {
            // The hit always lands, with the tool's power as the damage. In the game, melee can
            // miss or be dodged.
            Thing target = castTarg.Thing;
            if (target == null)
            {
                return false;
            }

            DamageDef damageDef = DefDatabase<DamageDef>.GetNamed(tool.capacities[0].defName);
            CasterPawn?.Drawer.Notify_MeleeAttackOn(target);
            target.TakeDamage(new DamageInfo(damageDef, tool.power, 0f, -1f, caster, null, EquipmentSource?.def, DamageInfo.SourceCategory.ThingOrUnknown, target));
            return true;
        }
    }

    public struct VerbEntry
    {
        public Verb verb;

        public VerbEntry(Verb verb)
        {
            this.verb = verb;
        }
    }

    public class Pawn_MeleeVerbs
    {
        private readonly Pawn pawn;
        private List<Verb> bodyVerbs;

        public Pawn_MeleeVerbs(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// The body's tool verbs and the primary weapon's melee verbs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<VerbEntry> GetUpdatedAvailableVerbsList(bool terrainTools)
        {
            if (bodyVerbs == null)
            {
                bodyVerbs = Verb.MakeToolVerbs(pawn.def.tools, null).ToList();
                bodyVerbs.ForEach(verb => verb.caster = pawn);
            }

            IEnumerable<Verb> weaponVerbs = pawn.equipment.Primary?.TryGetComp<CompEquippable>()?.AllVerbs.Where(verb => verb.tool != null) ?? Enumerable.Empty<Verb>();
            return bodyVerbs.Concat(weaponVerbs).Select(verb => new VerbEntry(verb)).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Verb TryGetMeleeVerb(Thing target)
        {
            // Picks uniformly at random and ignores the target. The game weighs each verb by its
            // selection weight.
            return GetUpdatedAvailableVerbsList(false).RandomElement().verb;
        }
    }

    public class Pawn_StanceTracker
    {
        public Pawn pawn;
        public Stance curStance = new Stance_Mobile();
        public StunHandler stunner;
        private int staggerUntilTick;

        public Pawn_StanceTracker(Pawn pawn)
        {
            this.pawn = pawn;
            stunner = new StunHandler(pawn);
        }

        public bool Staggered => staggerUntilTick > Find.TickManager.TicksGame;

        public void SetStance(Stance stance)
        {
            stance.stanceTracker = this;
            curStance = stance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StaggerFor(int ticks)
        {
            staggerUntilTick = Find.TickManager.TicksGame + ticks;
        }

        public void StanceTrackerTick()
        {
            stunner.StunHandlerTick();
            curStance.StanceTick();
        }

        public void StanceTrackerDraw()
        {
            curStance.StanceDraw();
        }
    }

    public abstract class Stance
    {
        public Pawn_StanceTracker stanceTracker;

        public virtual void StanceTick()
        {
        }

        public virtual void StanceDraw()
        {
        }
    }

    public class Stance_Mobile : Stance
    {
    }

    /// <summary>
    /// Holds the pawn busy for a number of ticks, then lets it move again.
    /// </summary>
    public class Stance_Cooldown : Stance
    {
        public int ticksLeft;
        public LocalTargetInfo focusTarg;
        public Verb verb;

        public Stance_Cooldown(int ticks, LocalTargetInfo focusTarg, Verb verb)
        {
            ticksLeft = ticks;
            this.focusTarg = focusTarg;
            this.verb = verb;
        }

        public override void StanceTick()
        {
            if (--ticksLeft <= 0)
            {
                stanceTracker.SetStance(new Stance_Mobile());
            }
        }

        public override void StanceDraw()
        {
            DrawnFrame.overlays.Add($"stance {stanceTracker.pawn.ThingID}");
        }
    }

    public class StunHandler
    {
        public Thing parent;
        private readonly Pawn parentPawn;
        private int stunTicksLeft;

        public StunHandler(Thing parent)
        {
            this.parent = parent;
            parentPawn = parent as Pawn;
        }

        public bool Stunned => stunTicksLeft > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StunFor(int ticks, Thing instigator, bool addBattleLog = true, bool showMote = true)
        {
            stunTicksLeft = Math.Max(stunTicksLeft, ticks);
        }

        public void StopStun()
        {
            stunTicksLeft = 0;
        }

        public void StunHandlerTick()
        {
            if (stunTicksLeft > 0)
            {
                stunTicksLeft--;
            }
        }
    }

    public class Pawn_RotationTracker
    {
        private readonly Pawn pawn;

        public Pawn_RotationTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void FaceTarget(LocalTargetInfo target)
        {
            pawn.Rotation = Rot4.FromIntVec3(target.Cell - pawn.Position);
        }
    }

    public class Pawn_DrawTracker
    {
        public readonly PawnRenderer renderer;

        public Pawn_DrawTracker(Pawn pawn)
        {
            renderer = new PawnRenderer(pawn);
        }

        /// <summary>
        /// The lunge towards the target is only an animation, which the stand-in does not draw.
        /// </summary>
        public void Notify_MeleeAttackOn(Thing target)
        {
        }
    }

    public struct PawnDrawParms
    {
        public Pawn pawn;
        public Vector3 drawLoc;
        public Rot4 facing;
        public Color tint;
    }

    public class PawnRenderer
    {
        private struct PreRenderResults
        {
            public bool draw;
            public PawnDrawParms parms;
        }

        private readonly Pawn pawn;
        private bool graphicsInitialized;

        public PawnRenderer(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void EnsureGraphicsInitialized()
        {
            graphicsInitialized = true;
        }

        /// <summary>
        /// Draws the pawn with a white tint, then its stance and path overlays.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPawnAt(Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false)
        {
            EnsureGraphicsInitialized();
            PreRenderResults results = ParallelGetPreRenderResults(drawLoc, rotOverride, neverAimWeapon, false);
            if (results.draw)
            {
                RenderPawnInternal(results.parms);
            }

            if (pawn.Spawned && !pawn.Dead)
            {
                pawn.stances.StanceTrackerDraw();
                pawn.pather.PatherDraw();
            }
        }

        private PreRenderResults ParallelGetPreRenderResults(Vector3 drawLoc, Rot4? rotOverride, bool neverAimWeapon, bool disableCache)
        {
            return new PreRenderResults
            {
                draw = graphicsInitialized && pawn.Spawned,
                parms = new PawnDrawParms { pawn = pawn, drawLoc = drawLoc, facing = rotOverride ?? pawn.Rotation, tint = Color.white },
            };
        }

        private void RenderPawnInternal(PawnDrawParms parms)
        {
            DrawnFrame.pawns.Add(parms);
        }
    }
}

namespace Verse.AI
{
    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;
        public bool moving;

        public Pawn_PathFollower(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void StopDead()
        {
            moving = false;
        }

        /// <summary>
        /// The stand-in keeps no paths, so the overlay stands for the pawn's path marker.
        /// </summary>
        public void PatherDraw()
        {
            DrawnFrame.overlays.Add($"path {pawn.ThingID}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CostToMoveIntoCell(IntVec3 c)
        {
            return MoveCost(pawn, c);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CostToMoveIntoCell(Pawn pawn, IntVec3 c)
        {
            return MoveCost(pawn, c);
        }

        /// <summary>
        /// 13 ticks for a straight step and 18 for a diagonal one, plus the terrain's path cost.
        /// </summary>
        private static float MoveCost(Pawn pawn, IntVec3 c)
        {
            float cost = c.x == pawn.Position.x || c.z == pawn.Position.z ? 13f : 18f;
            return cost + c.GetTerrain(pawn.Map).pathCost;
        }
    }
}

namespace RimWorld
{
    public class CompStunnable : ThingComp
    {
        private StunHandler stunHandler;

        public StunHandler StunHandler => stunHandler ??= new StunHandler(parent);

        public override void CompTick()
        {
            StunHandler.StunHandlerTick();
        }
    }

    public class Pawn_AbilityTracker
    {
        public readonly Pawn pawn;
        public readonly List<Ability> abilities = new List<Ability>();

        public Pawn_AbilityTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void GainAbility(AbilityDef def)
        {
            Ability ability = new Ability { def = def, pawn = pawn };
            foreach (CompProperties_AbilityEffect props in def.comps)
            {
                CompAbilityEffect comp = (CompAbilityEffect)Activator.CreateInstance(props.compClass);
                comp.parent = ability;
                comp.props = props;
                ability.comps.Add(comp);
            }

            abilities.Add(ability);
        }

        public Ability GetAbility(AbilityDef def) => abilities.FirstOrDefault(ability => ability.def == def);
    }

    public class Ability
    {
        public AbilityDef def;
        public Pawn pawn;
        public readonly List<CompAbilityEffect> comps = new List<CompAbilityEffect>();

        /// <summary>
        /// The gizmo is disabled with the first comp's reason.
        /// </summary>
        public bool GizmoDisabled(out string reason)
        {
            foreach (CompAbilityEffect comp in comps)
            {
                if (comp.GizmoDisabled(out reason))
                {
                    return true;
                }
            }

            reason = null;
            return false;
        }

        /// <summary>
        /// Applies every comp when all of them accept the target; otherwise does nothing.
        /// </summary>
        public bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (!comps.All(comp => comp.CanApplyOn(target, dest)))
            {
                return false;
            }

            comps.ForEach(comp => comp.Apply(target, dest));
            return true;
        }
    }

    public class CompAbilityEffect
    {
        public Ability parent;
        public CompProperties_AbilityEffect props;

        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
        }

        public virtual bool GizmoDisabled(out string reason)
        {
            reason = null;
            return false;
        }

        public virtual bool CanApplyOn(LocalTargetInfo target, LocalTargetInfo dest)
        {
            return true;
        }
    }

    public struct StatRequest
    {
        private Thing thingInt;

        public Pawn Pawn => thingInt as Pawn;

        public static StatRequest For(Thing thing) => new StatRequest { thingInt = thing };
    }

    public class StatPart_TerrainMoveSpeed
    {
        /// <summary>
        /// Slows a spawned pawn by its cell's path cost: speed times 13 / (13 + pathCost).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransformValue(StatRequest req, ref float val)
        {
            Pawn pawn = req.Pawn;
            if (pawn != null && pawn.Spawned)
            {
                val *= 13f / (13f + pawn.Position.GetTerrain(pawn.Map).pathCost);
            }
        }
    }

    public static class FireUtility
    {
        private static readonly HashSet<Thing> burning = new HashSet<Thing>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryAttachFire(Thing t, float fireSize, Thing instigator = null)
        {
            // Only records the thing as burning; no Fire is spawned, unlike the game, which
            // attaches a Fire thing when the target can burn.
            burning.Add(t);
        }

        public static bool IsBurning(this Thing t) => burning.Contains(t);
    }
}

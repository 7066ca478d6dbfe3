/*
 * Stands in for the game's def classes: the fields that the mod's Defs XML and the stand-in's
 * core defs fill, and the few derived values that the mod reads from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace Verse
{
    /// <summary>
    /// In this stub, every def has only a name, a label and a description. The game's Def has many
    /// more members, such as the mod content it came from.
    /// </summary>
    public class Def
    {
        public string defName;
        public string label;
        public string description;
    }

    public enum TickerType
    {
        Never,
        Normal,
    }

    public enum Intelligence
    {
        Animal,
        ToolUser,
        Humanlike,
    }

    public enum Traversability
    {
        Standable,
        Impassable,
    }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ToolCapacityDef : Def
    {
    }

    public class Tool
    {
        public string label;
        public List<ToolCapacityDef> capacities = new List<ToolCapacityDef>();
        public float power;
        public float cooldownTime;
    }

    public class VerbProperties
    {
        public Type verbClass = typeof(Verb);
        public float range;

        public bool Ranged => !typeof(Verb_MeleeAttack).IsAssignableFrom(verbClass);
    }

    public class MoteProperties
    {
        public bool needsMaintenance;
        /// <summary>
        /// Seconds that a mote lives when nothing maintains it.
        /// </summary>
        public float solidTime = 1f;
    }

    public class RaceProperties
    {
        public Intelligence intelligence;
        public bool mechanoid;
        public float baseHealthScale = 1f;

        public bool Humanlike => intelligence == Intelligence.Humanlike;

        public bool Animal => intelligence == Intelligence.Animal && !mechanoid;

        public bool IsMechanoid => mechanoid;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public TickerType tickerType;
        public GraphicData graphicData;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Tool> tools = new List<Tool>();
        public List<VerbProperties> verbs = new List<VerbProperties>();
        public RaceProperties race;
        public MoteProperties mote;

        public List<VerbProperties> Verbs => verbs;

        public bool IsRangedWeapon => verbs.Any(verb => verb.Ranged);

        public bool IsMeleeWeapon => tools.Count > 0 && !IsRangedWeapon;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float maxSeverity = float.MaxValue;
        public bool everVisible = true;
        /// <summary>
        /// Bleeding per point of severity, for injuries.
        /// </summary>
        public float bleedRate;
    }

    public class DamageDef : Def
    {
        public Type workerClass = typeof(DamageWorker);
        public HediffDef hediff;
        private DamageWorker workerInt;

        public DamageWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (DamageWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }

                return workerInt;
            }
        }
    }

    public class TerrainDef : Def
    {
        public int pathCost;
        public Traversability passability;
    }

    public class SoundDef : Def
    {
    }

    public class MessageTypeDef : Def
    {
    }
}

namespace RimWorld
{
    public class AbilityDef : Def
    {
        public string iconPath;
        public List<CompProperties_AbilityEffect> comps = new List<CompProperties_AbilityEffect>();
    }

    public class CompProperties_AbilityEffect
    {
        public Type compClass = typeof(CompAbilityEffect);
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
    }
}

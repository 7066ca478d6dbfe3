/*
 * Applies every Harmony patch in this assembly once at game startup, and declares the def
 * references that the rest of the mod reads as static fields.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace SpiderWebSword;

[StaticConstructorOnStartup]
public static class SpiderWebSwordBootstrap
{
    static SpiderWebSwordBootstrap()
    {
        new Harmony("codex.spiderwebsword").PatchAll();
    }
}

[DefOf]
public static class SS_DefOf
{
    public static ThingDef SS_SpiderWebSword;
    public static HediffDef SS_Entanglement;
    public static HediffDef SS_SwordScar;
    public static HediffDef SS_Wisdom;
    public static HediffDef SS_TornButterfly;
    public static AbilityDef SS_CheonSalAbility;
    public static DamageDef SS_LinkDamage;
    public static DamageDef SS_CheonSalDamage;
    public static DamageDef SS_SpaceSlashDamage;
    public static ThingDef SS_Mote_SwordScarAfterimage;
    public static ThingDef SS_Mote_SwordPath;
    public static SoundDef SS_Sound_WisdomHit;

    static SS_DefOf()
    {
        // Each field is filled from the def database by matching its field name; this call lets
        // the game warn if the class is read before that binding has run.
        DefOfHelper.EnsureInitializedInCtor(typeof(SS_DefOf));
    }
}

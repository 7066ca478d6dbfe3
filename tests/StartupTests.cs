/*
 * Job 1: the mod starts in the game: defs bound and every Harmony patch applied.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using Xunit;

namespace SpiderWebSword.Tests;

/// <summary>
/// Checks mod startup on a map from TestGame.NewMap. Every public static field of SS_DefOf must
/// hold a def whose defName equals the field name, and every type marked HarmonyPatch must have its
/// target method patched under the owner id "codex.spiderwebsword".
/// </summary>
public class StartupTests
{
    [Fact]
    public void StartupBindsEveryDefOfAndAppliesEveryPatch()
    {
        TestGame.NewMap();
        FieldInfo[] fields = typeof(SS_DefOf).GetFields(BindingFlags.Public | BindingFlags.Static);
        // The counts of 12 fields and 17 patch classes are fixed, so adding or removing a field or
        // patch class means changing these numbers.
        Assert.Equal(12, fields.Length);
        Assert.All(fields, field => Assert.Equal(field.Name, ((Def)field.GetValue(null)).defName));

        Type[] patchClasses = typeof(SS_DefOf).Assembly.GetTypes().Where(type => type.IsDefined(typeof(HarmonyPatch))).ToArray();
        Assert.Equal(17, patchClasses.Length);
        foreach (Type patchClass in patchClasses)
        {
            // The class's HarmonyPatch attributes are merged into one target, and AccessTools
            // resolves it to the patched method.
            HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
            MethodBase original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
            Assert.Contains("codex.spiderwebsword", Harmony.GetPatchInfo(original).Owners);
        }
    }
}

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Valdaren.Shared;

/// <summary>Makes Harmony patches forgiving: a method that moved in a game update means that
/// one patch is skipped, not the whole mod.</summary>
internal static class Patching
{
    /// <summary>Applies every [HarmonyPatch] class in the assembly, logging the ones the game
    /// has outgrown. Returns the classes that were skipped.</summary>
    public static List<System.Type> PatchAll(Harmony harmony, Assembly assembly)
    {
        var skipped = new List<System.Type>();
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // Null entries are skipped so one unloadable type can't stop the loop.
            if (type == null) continue;
            // Only classes carrying the attribute directly count; inherited attributes are
            // ignored.
            if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
            if (!PatchClass(harmony, type)) skipped.Add(type);
        }
        return skipped;
    }

    /// <summary>Applies one patch class. A game update can move the method or rename its
    /// members; the mod keeps everything else when that happens.</summary>
    public static bool PatchClass(Harmony harmony, System.Type patchClass, string consequence = null)
    {
        try
        {
            // Each class gets its own processor, so a throw here leaves classes already patched in
            // place.
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (System.Exception e)
        {
            var what = string.IsNullOrEmpty(consequence) ? "that part stays off" : consequence;
            // GetBaseException unwraps reflection wrappers so the log names the real cause.
            SharedLog.Source.LogWarning("Patch " + patchClass?.Name + " skipped (the game may have changed; "
                + what + "): " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message);
            return false;
        }
    }
}

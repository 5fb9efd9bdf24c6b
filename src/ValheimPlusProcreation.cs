using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes;

/// <summary>
/// Fixes given ValheimPlus 0.10.3.0: its postfix on the game's procreation component dereferences the component's creature and throws a
/// NullReferenceException when there is none. This skips that postfix when the component or its creature is missing.
/// </summary>
internal static class ValheimPlusProcreation
{
    public const string TargetGuid = "org.bepinex.plugins.valheim_plus";

    private const string Name = "ValheimPlusProcreationError";
    private const string TargetType = "ValheimPlus.GameClasses.Procreation_Awake_Patch";

    /// <summary>
    /// The field is read through a cached accessor because m_character is not public on the game's
    /// class.
    /// </summary>
    private static readonly AccessTools.FieldRef<Procreation, Character> CharacterOf =
        AccessTools.FieldRefAccess<Procreation, Character>("m_character");

    /// <summary>Versions of ValheimPlus the patch is applied to.</summary>
    private static readonly string[] CheckedVersions = new[] {"0.10.3.0"};

    /// <summary>
    /// This is static and never reset, so only the first skipped postfix of the session is logged.
    /// </summary>
    private static bool _actedOnce;

    public static void Apply(Harmony harmony, ConfigFile config)
    {
        if (!config.Bind("Fixes", Name, true,
                "ValheimPlus 0.10.3.0: stops the NullReferenceException of its breeding patch on objects without a creature. Works only with the checked versions of ValheimPlus.").Value
            || !Plugin.TargetMatches(Name, TargetGuid, CheckedVersions))
        {
            return;
        }
        Type type = AccessTools.TypeByName(TargetType);
        MethodInfo postfix = type == null ? null : AccessTools.Method(type, "Postfix");
        if (postfix == null)
        {
            Plugin.Log.LogWarning(Name + ": " + TargetType + ".Postfix not found, the fix stays off");
            return;
        }
        // A patch that fails leaves the other mod's postfix as it was and only logs a warning, so
        // startup goes on.
        try
        {
            harmony.Patch(postfix, prefix: new HarmonyMethod(AccessTools.Method(typeof(ValheimPlusProcreation), nameof(Prefix))));
            Plugin.Log.LogInfo(Name + ": on for ValheimPlus " + string.Join(", ", CheckedVersions));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(Name + ": could not patch " + TargetType + ".Postfix, the fix stays off: " + e.Message);
        }
    }

    /// <summary>False skips the method, only when the component or its creature is gone.</summary>
    private static bool Prefix(Procreation __0)
    {
        // Unity's overloaded null check also treats a destroyed component or creature as missing.
        if (__0 != null && CharacterOf(__0) != null)
        {
            return true;
        }
        if (!_actedOnce)
        {
            _actedOnce = true;
            Plugin.Log.LogInfo(Name + ": skipped ValheimPlus' breeding postfix on " + (__0 != null ? __0.name : "a removed object")
                + ", no creature, first time this session");
        }
        return false;
    }
}

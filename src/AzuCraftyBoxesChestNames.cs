/*
 * Replaces the chest wrapper's GetPrefabName with a lookup in a table keyed by Unity Container
 * identity, filled on first request from Utils.GetPrefabName of the chest's game object. Apply
 * checks the plugin version, the method's return type, the wrapped-chest field's type and the
 * method's code fingerprint before patching. Prefix reads the wrapped Container through a field
 * accessor and falls back to the plugin whenever that is null.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace GapCloser.Fixes;

/// <summary>
/// AzuCraftyBoxes 1.8.19 works out the name of the chest it is testing from the chest's own
/// name: it takes the game-object's name and asks the engine for that name again, a string
/// the size of the chest's. The name is kept per chest instead, which gives the same string
/// the engine would.
/// </summary>
internal static class AzuCraftyBoxesChestNames
{
    /// <summary>
    /// Identity keys avoid UnityEngine.Object's Equals and GetHashCode overrides and keep each
    /// chest instance separate.
    /// </summary>
    private sealed class SameObject : IEqualityComparer<Container>
    {
        public bool Equals( Container a, Container b )
        {
            return ReferenceEquals( a, b );
        }

        public int GetHashCode( Container c )
        {
            return RuntimeHelpers.GetHashCode( c );
        }
    }

    private static readonly string[]                CheckedVersions = { "1.8.19" };
    private static readonly string[]                CheckedCode     = { "CA53C12B" };
    private const           string                  Name           = "AzuCraftyBoxesChestNames";
    private const           string                  ContainerType  = "AzuCraftyBoxes.IContainers.VanillaContainer";
    /// <summary>
    /// Cap on stored names; reaching it empties the whole table rather than evicting single
    /// entries.
    /// </summary>
    private const           int                     MaxNames       = 4096;
    private static          AccessTools.FieldRef<object, Container> _containerOf;
    private static          bool                    _logged;
    private static readonly Dictionary<Container, string> Names = new Dictionary<Container, string>( new SameObject() );

    public static void Apply( Harmony harmony, ConfigFile config )
    {
        ConfigEntry<bool> setting = config.Bind("3 - Fixes", Name, true, "AzuCraftyBoxes 1.8.19: keeps each chest's name instead of building it again for every check (less garbage).");
        if ( !setting.Value || !Plugin.TargetMatches(Name, "Azumatt.AzuCraftyBoxes", CheckedVersions) )
        {
            return;
        }

        Type target = AccessTools.TypeByName( ContainerType );
        MethodInfo prefabName = target == null ? null : AccessTools.Method( target, "GetPrefabName", new Type[0] );
        // The field holding the wrapped chest, looked up by its exact name.
        FieldInfo container = target == null ? null : AccessTools.Field( target, "<_container>P" );
        if ( prefabName == null || prefabName.ReturnType != typeof( string ) || container == null || container.FieldType != typeof( Container ) )
        {
            Plugin.Log.LogWarning( "AzuCraftyBoxesChestNames: AzuCraftyBoxes' chest prefab name or its chest not found, the fix stays off" );
            return;
        }

        if ( !Plugin.CodeMatches( Name, prefabName, CheckedCode ) )
        {
            return;
        }

        // A field ref reads the chest on every call without going through reflection.
        _containerOf = AccessTools.FieldRefAccess<Container>( target, container.Name );
        harmony.Patch( prefabName, new HarmonyMethod( AccessTools.Method( typeof( AzuCraftyBoxesChestNames ), nameof( Prefix ) ) ) );
        Plugin.Log.LogInfo( "AzuCraftyBoxesChestNames: on for AzuCraftyBoxes 1.8.19" );
    }

    private static bool Prefix( object __instance, ref string __result )
    {
        Container chest = _containerOf( __instance );
        if ( chest == null )
        {
            return true;
        }

        string name;
        if ( !Names.TryGetValue( chest, out name ) )
        {
            name = Utils.GetPrefabName( chest.gameObject );
            // With 4096 names kept, a new chest empties the table before being stored, and earlier
            // chests get their names computed again on their next request.
            if ( Names.Count >= MaxNames )
            {
                Names.Clear();
            }

            Names[chest] = name;
            if ( !_logged )
            {
                _logged = true;
                Plugin.Log.LogInfo( "AzuCraftyBoxesChestNames: kept the prefab name " + name + " of a chest, first time this session" );
            }
        }

        // Returning false skips the plugin's own method, so the kept name is the only result.
        __result = name;
        return false;
    }
}

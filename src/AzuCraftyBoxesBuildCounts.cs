/*
 * Answers the patched plugin's build-requirement postfix from material totals kept for one frame,
 * instead of letting the plugin count the chests again for each piece. Apply checks the plugin's
 * version, the postfix's parameter shape and its code fingerprint. It then binds delegates to the
 * plugin's internals through reflection and emitted IL, and only after that patches. Prefix runs
 * Answer, which calls Fresh to clear the Totals and Founds caches when the frame, the chest list
 * instance or any inventory has changed; Total and Found then fill those caches once per item.
 * TakeStart and TakeEnd track nesting around resource consumption and crafting, so checks made
 * during those calls go to the plugin. With self-check on, every twentieth answered check also
 * runs the plugin, and Compare tallies whether the two answers agree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace GapCloser.Fixes;

/// <summary>
/// AzuCraftyBoxes 1.8.19 answers the hammer's "do you have the materials" once per build
/// piece, and that answer looks in every chest that reaches into the menu, once per material.
/// The list is rebuilt for every piece of a station, each answer is done with no memory, and
/// almost all the work is counting the same chests. The first answer of a frame is kept and
/// the later ones give it back. Checks made while resources are taken stay the plugin's own.
/// </summary>
internal static class AzuCraftyBoxesBuildCounts
{
    /// <summary>
    /// Compares by reference and hashes by object identity, so the caches never call
    /// UnityEngine.Object's Equals or GetHashCode overrides and each ItemDrop instance keeps its
    /// own entry.
    /// </summary>
    private sealed class SameItem : IEqualityComparer<ItemDrop>
    {
        public bool Equals( ItemDrop a, ItemDrop b )
        {
            return ReferenceEquals( a, b );
        }

        public int GetHashCode( ItemDrop d )
        {
            return RuntimeHelpers.GetHashCode( d );
        }
    }

    /// <summary>
    /// Plugin.CodeMatches compares this fingerprint against the postfix body, and Apply patches
    /// nothing when it differs.
    /// </summary>
    private static readonly string[]              CheckedCode     = { "40B333A6" };
    private static readonly string[]              CheckedVersions = { "1.8.19" };
    private const           string                Name            = "AzuCraftyBoxesBuildCounts";
    private const           string                PatchType       = "AzuCraftyBoxes.Patches.HaveRequirementsPatch2";
    private const           float                StatSeconds     = 60f;
    /// <summary>
    /// With self-check on, a check goes to the plugin when the running _answered count is a
    /// multiple of this, e.g. the 20th, 40th and 60th answered checks.
    /// </summary>
    private const           int                   SelfCheckEvery  = 20;
    private const           int                   DifferencesLogged = 5;
    /// <summary>
    /// The delegates below are set once by Resolve and then called on every answered check.
    /// </summary>
    private static          Func<bool>            _shouldPrevent;
    private static          Func<bool>            _skip;
    private static          Func<ItemDrop, bool>  _integrity;
    private static          Func<Player, float, IList> _nearby;
    private static          ConfigEntry<float>     _range;
    private static          Func<object, string>  _chestPrefab;
    private static          Func<string, string, string, bool> _canPull;
    private static          Func<object, string, int> _count;
    private static          Func<int, int>        _decrement;
    private static          ConfigEntry<bool>     _selfCheck;
    /// <summary>
    /// Nesting depth of ConsumeResources and DoCrafting calls; while it is above zero, Prefix hands
    /// every check to the plugin.
    /// </summary>
    private static          int                   _taking;
    /// <summary>
    /// Chest list instance from the last Fresh. A different instance within the same frame empties
    /// the caches.
    /// </summary>
    private static          IList                 _list;
    /// <summary>
    /// Set by any Inventory.Changed and by the end of each take; it forces the next Fresh to clear
    /// both caches.
    /// </summary>
    private static          bool                  _changed;
    private static          bool                  _loggedFirst;
    private static          bool                  _loggedError;
    /// <summary>
    /// _answered, _walks and _counts are reset by each stat line, while _match and _different keep
    /// counting for the whole session.
    /// </summary>
    private static          int                   _answered;
    private static          int                   _walks;
    private static          int                   _counts;
    private static          int                   _match;
    private static          int                   _different;
    private static          float                 _nextStat;
    /// <summary>
    /// Item to summed pullable count across the nearby chests, valid only for the current frame and
    /// list.
    /// </summary>
    private static readonly Dictionary<ItemDrop, int>  Totals = new Dictionary<ItemDrop, int>( new SameItem() );
    /// <summary>
    /// Item to whether any pullable chest holds at least one, with the same lifetime as Totals.
    /// </summary>
    private static readonly Dictionary<ItemDrop, bool> Founds = new Dictionary<ItemDrop, bool>( new SameItem() );
    /// <summary>
    /// Time.frameCount is never negative, so the first Fresh always clears.
    /// </summary>
    private static          int                   _frame = -1;

    public static void Apply( Harmony harmony, ConfigFile config )
    {
        ConfigEntry<bool> setting = config.Bind("3 - Fixes", Name, true, "AzuCraftyBoxes 1.8.19: the hammer's build list counts each material in the chests once a frame instead of again for every piece. Same answers, much less work near many chests.");
        // Bound before the version gate, so the setting exists in the config even when nothing
        // gets patched.
        _selfCheck = config.Bind("9 - Debug", "AzuCraftyBoxesBuildCountsSelfCheck", false, "Test: every 20th hammer build check AzuCraftyBoxes answers too, the log counts MATCH and DIFFERENT.");
        if ( !setting.Value || !Plugin.TargetMatches(Name, "Azumatt.AzuCraftyBoxes", CheckedVersions) )
        {
            return;
        }

        Type target = AccessTools.TypeByName(PatchType);
        MethodInfo check = target == null ? null : AccessTools.Method( target, "Postfix" );
        if ( check == null || !SameShape( check ) )
        {
            Plugin.Log.LogWarning( "AzuCraftyBoxesBuildCounts: AzuCraftyBoxes' build check is not the one this was written for, the fix stays off" );
            return;
        }

        if ( !Plugin.CodeMatches( Name, check, CheckedCode ) )
        {
            return;
        }

        if ( !Resolve() )
        {
            Plugin.Log.LogWarning( "AzuCraftyBoxesBuildCounts: a method or setting AzuCraftyBoxes' build check uses was not found, the fix stays off" );
            return;
        }

        // Prefix can skip the plugin's postfix. Compare is registered as a postfix on that same
        // method, so it sees the plugin's answer in __1 and reads the prefix's __state.
        harmony.Patch( check, Method( "Prefix" ), Method( "Compare" ) );
        // Any inventory change, including one to a chest, marks the cached totals stale.
        harmony.Patch( AccessTools.Method( typeof( Inventory ), "Changed" ), null, Method( "Changed" ) );
        // Priority.First raises the counter before other prefixes on these methods run. TakeEnd is
        // passed as a finalizer, so the counter falls again even when the method throws.
        HarmonyMethod keep = new HarmonyMethod( AccessTools.Method( typeof( AzuCraftyBoxesBuildCounts ), nameof( TakeStart ) ) ){ priority = Priority.First };
        HarmonyMethod leave = Method( "TakeEnd" );
        harmony.Patch( AccessTools.Method( typeof( Player ), "ConsumeResources" ), keep, null, null, leave );
        harmony.Patch( AccessTools.Method( typeof( InventoryGui ), "DoCrafting" ), keep, null, null, leave );
        Plugin.Log.LogInfo( "AzuCraftyBoxesBuildCounts: on for AzuCraftyBoxes 1.8.19" + ( _selfCheck.Value ? ", self-check on" : "" ) );
    }

    private static HarmonyMethod Method( string name )
    {
        return new HarmonyMethod( AccessTools.Method( typeof( AzuCraftyBoxesBuildCounts ), name ) );
    }

    /// <summary>
    /// Prefix and Compare bind the postfix's arguments by position (__0 to __5), so the six
    /// parameter types must be exactly these.
    /// </summary>
    private static bool SameShape( MethodInfo postfix )
    {
        ParameterInfo[] p = postfix.GetParameters();
        return p.Length == 6 && p[0].ParameterType == typeof( Player ) && p[1].ParameterType == typeof( bool ).MakeByRefType() && p[2].ParameterType == typeof( Piece ) && p[3].ParameterType == typeof( Player.RequirementMode ) && p[4].ParameterType == typeof( HashSet<string> ) && p[5].ParameterType == typeof( Dictionary<string, int> );
    }

    /// <summary>
    /// Looks up six types and nine members; if any is missing it returns false, the delegates stay
    /// unset and Apply patches nothing.
    /// </summary>
    private static bool Resolve()
    {
        Type functions = AccessTools.TypeByName( "AzuCraftyBoxes.Util.Functions.MiscFunctions" );
        Type pluginType = AccessTools.TypeByName( "AzuCraftyBoxes.AzuCraftyBoxesPlugin" );
        Type boxes = AccessTools.TypeByName( "AzuCraftyBoxes.Util.Functions.Boxes" );
        Type frame = boxes == null ? null : AccessTools.Inner( boxes, "QueryFrame" );
        Type container = AccessTools.TypeByName( "AzuCraftyBoxes.IContainers.IContainer" );
        Type extensions = AccessTools.TypeByName( "AzuCraftyBoxes.IContainers.IContainerExtensions" );
        if ( functions == null || pluginType == null || boxes == null || frame == null || container == null || extensions == null )
        {
            return false;
        }

        MethodInfo prevent = AccessTools.Method( functions, "ShouldPrevent", Type.EmptyTypes );
        MethodInfo integrity = AccessTools.Method( functions, "CheckItemDropIntegrity", new[]{ typeof( ItemDrop ) } );
        FieldInfo skipField = AccessTools.Field( pluginType, "skip" );
        FieldInfo rangeField = AccessTools.Field( pluginType, "mRange" );
        MethodInfo get = AccessTools.Method( frame, "Get" );
        MethodInfo pull = AccessTools.Method( boxes, "CanItemBePulled", new[]{ typeof( string ), typeof( string ), typeof( string ) } );
        MethodInfo minus = AccessTools.Method( boxes, "CheckAndDecrement", new[]{ typeof( int ) } );
        MethodInfo prefab = AccessTools.Method( container, "GetPrefabName", Type.EmptyTypes );
        MethodInfo contains = AccessTools.Method( extensions, "ContainsItem", new[]{ container, typeof( string ), typeof( int ), typeof( int ).MakeByRefType() } );
        // skip must be a static bool because ReadStatic emits a plain field load returning bool;
        // Get must be a generic definition so that it can be closed over Player.
        if ( prevent == null || integrity == null || skipField == null || skipField.FieldType != typeof( bool ) || !skipField.IsStatic || rangeField == null || !rangeField.IsStatic || get == null || !get.IsGenericMethodDefinition || pull == null || minus == null || prefab == null || contains == null )
        {
            return false;
        }

        // Only the entry is kept; its Value is read on every check, so range changes in the config
        // take effect at once.
        _range = rangeField.GetValue( null ) as ConfigEntry<float>;
        if ( _range == null )
        {
            return false;
        }

        // Static methods are bound directly, so their signatures must match these Func types
        // exactly.
        _shouldPrevent = (Func<bool>) Delegate.CreateDelegate( typeof( Func<bool> ), prevent );
        _integrity = (Func<ItemDrop, bool>) Delegate.CreateDelegate( typeof( Func<ItemDrop, bool> ), integrity );
        _canPull = (Func<string, string, string, bool>) Delegate.CreateDelegate( typeof( Func<string, string, string, bool> ), pull );
        _decrement = (Func<int, int>) Delegate.CreateDelegate( typeof( Func<int, int> ), minus );
        // The field and the interface-typed calls need emitted IL because their types are only
        // known at run time.
        _skip = ReadStatic( skipField );
        _nearby = NearbyCall( get.MakeGenericMethod( typeof( Player ) ) );
        _chestPrefab = PrefabCall( container, prefab );
        _count = CountCall( container, contains );
        return true;
    }

    private static Func<bool> ReadStatic( FieldInfo field )
    {
        // Loads the field on each call, so _skip sees its current value. The module and
        // skipVisibility arguments let the emitted code reach non-public members.
        DynamicMethod method = new DynamicMethod( "GapCloser_" + field.Name, typeof( bool ), Type.EmptyTypes, typeof( AzuCraftyBoxesBuildCounts ).Module, true );
        ILGenerator build = method.GetILGenerator();
        build.Emit( OpCodes.Ldsfld, field );
        build.Emit( OpCodes.Ret );
        return (Func<bool>) method.CreateDelegate( typeof( Func<bool> ) );
    }

    /// <summary>
    /// Wraps QueryFrame.Get&lt;Player&gt;(player, range) and returns its result as IList; Fresh
    /// compares that instance by reference.
    /// </summary>
    private static Func<Player, float, IList> NearbyCall( MethodInfo get )
    {
        DynamicMethod method = new DynamicMethod( "GapCloser_NearbyChests", typeof( IList ), new[]{ typeof( Player ), typeof( float ) }, typeof( AzuCraftyBoxesBuildCounts ).Module, true );
        ILGenerator build = method.GetILGenerator();
        build.Emit( OpCodes.Ldarg_0 );
        build.Emit( OpCodes.Ldarg_1 );
        build.Emit( OpCodes.Call, get );
        build.Emit( OpCodes.Ret );
        return (Func<Player, float, IList>) method.CreateDelegate( typeof( Func<Player, float, IList> ) );
    }

    private static Func<object, string> PrefabCall( Type container, MethodInfo prefabName )
    {
        DynamicMethod method = new DynamicMethod( "GapCloser_ChestPrefab", typeof( string ), new[]{ typeof( object ) }, typeof( AzuCraftyBoxesBuildCounts ).Module, true );
        ILGenerator build = method.GetILGenerator();
        build.Emit( OpCodes.Ldarg_0 );
        // Casts to the interface and uses callvirt, so each chest's own GetPrefabName runs,
        // including the one replaced by AzuCraftyBoxesChestNames.
        build.Emit( OpCodes.Castclass, container );
        build.Emit( OpCodes.Callvirt, prefabName );
        build.Emit( OpCodes.Ret );
        return (Func<object, string>) method.CreateDelegate( typeof( Func<object, string> ) );
    }

    /// <summary>
    /// Calls ContainsItem(chest, name, 1, out amount), discards the boolean it returns and gives
    /// back the out amount.
    /// </summary>
    private static Func<object, string, int> CountCall( Type container, MethodInfo contains )
    {
        DynamicMethod method = new DynamicMethod( "GapCloser_ChestCount", typeof( int ), new[]{ typeof( object ), typeof( string ) }, typeof( AzuCraftyBoxesBuildCounts ).Module, true );
        ILGenerator build = method.GetILGenerator();
        LocalBuilder amount = build.DeclareLocal( typeof( int ) );
        build.Emit( OpCodes.Ldarg_0 );
        build.Emit( OpCodes.Castclass, container );
        build.Emit( OpCodes.Ldarg_1 );
        build.Emit( OpCodes.Ldc_I4_1 );
        build.Emit( OpCodes.Ldloca_S, amount );
        build.Emit( OpCodes.Call, contains );
        build.Emit( OpCodes.Pop );
        build.Emit( OpCodes.Ldloc, amount );
        build.Emit( OpCodes.Ret );
        return (Func<object, string, int>) method.CreateDelegate( typeof( Func<object, string, int> ) );
    }

    private static void TakeStart()
    {
        _taking++;
    }

    private static void TakeEnd()
    {
        // Clamped at zero so an unmatched end cannot leave the counter negative. Taking resources
        // changes chest contents, so the caches are marked stale.
        if ( --_taking < 0 )
        {
            _taking = 0;
        }

        _changed = true;
    }

    private static void Changed()
    {
        _changed = true;
    }

    /// <summary>
    /// A __state of -1 tells Compare to do nothing. Returning false skips the plugin and keeps the
    /// answer written to __1, while returning true lets the plugin answer.
    /// </summary>
    private static bool Prefix( Player __0, ref bool __1, Piece __2, Player.RequirementMode __3, HashSet<string> __4, Dictionary<string, int> __5, out int __state )
    {
        __state = -1;
        if ( _taking > 0 )
        {
            return true;
        }

        // Answer works on a copy, so an exception part way through leaves __1 untouched for the
        // plugin.
        bool result = __1;
        try
        {
            Answer( __0, ref result, __2, __3, __4, __5 );
        }
        catch ( Exception exception )
        {
            if ( !_loggedError )
            {
                _loggedError = true;
                Plugin.Log.LogWarning( "AzuCraftyBoxesBuildCounts: a build check failed here (" + exception.GetType().Name + ": " + exception.Message + "), AzuCraftyBoxes answers it, first time this session" );
            }

            return true;
        }

        _answered++;
        Stat();
        if ( !_loggedFirst )
        {
            _loggedFirst = true;
            Plugin.Log.LogInfo( "AzuCraftyBoxesBuildCounts: answered a build check from the material totals, first time this session" );
        }

        // Here __1 is left as it came in and the plugin answers. The local answer goes to Compare
        // as 1 or 0, e.g. the 40th answered check gives 40 % 20 == 0.
        if ( _selfCheck.Value && _answered % SelfCheckEvery == 0 )
        {
            __state = result ? 1 : 0;
            return true;
        }

        __1 = result;
        return false;
    }

    private static void Compare( ref bool __1, Piece __2, Player.RequirementMode __3, int __state )
    {
        if ( __state < 0 )
        {
            return;
        }

        bool asks = __state == 1;
        if ( asks == __1 )
        {
            _match++;
            return;
        }

        _different++;
        if ( _different <= DifferencesLogged )
        {
            Plugin.Log.LogWarning( string.Format( "{0}: self-check DIFFERENT for {1} ({2}): here {3}, AzuCraftyBoxes {4}", Name, __2 != null ? __2.name : "?", __3, asks, __1 ) );
        }
    }

    /// <summary>
    /// Each early return leaves result as it came in; result is set to true only when every counted
    /// requirement passes.
    /// </summary>
    private static void Answer( Player player, ref bool result, Piece piece, Player.RequirementMode mode, HashSet<string> knownMaterial, Dictionary<string, int> knownStations )
    {
        // An incoming true is returned unchanged, and so is the result whenever either plugin flag
        // says to stand aside.
        if ( _shouldPrevent() || result || _skip() )
        {
            return;
        }

        if ( player is null || player.transform is null || piece == null )
        {
            return;
        }

        // In the CanAlmostBuild and IsKnown modes the station only has to be known by name; in the
        // other modes it has to be in build range, which the next check tests.
        if ( piece.m_craftingStation != null && ( mode == Player.RequirementMode.CanAlmostBuild || mode == Player.RequirementMode.IsKnown ) && !knownStations.ContainsKey( piece.m_craftingStation.m_name ) )
        {
            return;
        }

        if ( piece.m_craftingStation != null && mode != Player.RequirementMode.CanAlmostBuild && mode != Player.RequirementMode.IsKnown && CraftingStation.HaveBuildStationInRange( piece.m_craftingStation.m_name, player.transform.position ) == null )
        {
            return;
        }

        if ( piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled( piece.m_dlc ) )
        {
            return;
        }

        // The list is fetched before Fresh so that its instance can be compared with the previous
        // one.
        IList nearby = _nearby( player, _range.Value );
        Fresh( nearby );
        foreach ( Piece.Requirement resource in piece.m_resources )
        {
            ItemDrop reqItem = resource.m_resItem;
            // Requirements with no item, a non-positive amount or a failed integrity check are
            // skipped and do not block the result.
            if ( reqItem == null || resource.m_amount <= 0 || !_integrity( reqItem ) )
            {
                continue;
            }

            // Found later reads this drop prefab to get the prefab name it matches against chests.
            reqItem.m_itemData.m_dropPrefab = reqItem.gameObject;
            if ( reqItem.m_itemData.m_dropPrefab == null )
            {
                continue;
            }

            string name = reqItem.m_itemData.m_shared.m_name;
            switch ( mode )
            {
            case Player.RequirementMode.CanBuild:
                int carried = player.GetInventory().CountItems( name );
                // Chests are counted only when the carried amount falls short. Needing 10 while
                // carrying 4 passes with 7 in chests (11), but fails with 5 (9), and the result
                // stays false.
                if ( carried < resource.m_amount && carried + Total( reqItem, name, nearby ) < resource.m_amount )
                {
                    return;
                }

                break;
            case Player.RequirementMode.CanAlmostBuild:
                // CanAlmostBuild consults only the known-material names; other modes not listed
                // here pass every requirement unchecked.
                if ( !knownMaterial.Contains( name ) )
                {
                    return;
                }

                break;
            case Player.RequirementMode.IsKnown:
                if ( !player.GetInventory().HaveItem( name ) && !Found( reqItem, name, nearby ) )
                {
                    return;
                }

                break;
            }
        }

        result = true;
    }

    /// <summary>
    /// The caches survive while the frame, the list instance and the unchanged flag all hold. Two
    /// checks in frame 500 with the same list share totals, while an inventory change between them
    /// clears them.
    /// </summary>
    private static void Fresh( IList chests )
    {
        int now = Time.frameCount;
        if ( now == _frame && ReferenceEquals( chests, _list ) && !_changed )
        {
            return;
        }

        _frame = now;
        _list = chests;
        _changed = false;
        Totals.Clear();
        Founds.Clear();
    }

    /// <summary>
    /// Matches chests by item.name with an empty third argument, and caches a miss as a walk whose
    /// result is then reused.
    /// </summary>
    private static int Total( ItemDrop item, string name, IList chests )
    {
        int cached;
        if ( Totals.TryGetValue( item, out cached ) )
        {
            return cached;
        }

        _walks++;
        string prefab = item.name;
        cached = TotalOf( chests, chest => _canPull( _chestPrefab( chest ), prefab, "" ), chest => _count( chest, name ), left => _decrement( left ) );
        Totals[item] = cached;
        return cached;
    }

    private static bool Found( ItemDrop item, string name, IList chests )
    {
        bool cached;
        if ( Founds.TryGetValue( item, out cached ) )
        {
            return cached;
        }

        _walks++;
        // Unlike Total, Found uses the drop prefab's name, which Answer assigns just before the
        // switch.
        string prefab = Utils.GetPrefabName( item.m_itemData.m_dropPrefab );
        cached = AnyOf( chests, chest => _canPull( _chestPrefab( chest ), prefab, "" ), chest => _count( chest, name ) );
        Founds[item] = cached;
        return cached;
    }

    /// <summary>
    /// Adds decrement(count) for each chest that pull accepts. A throwing pull ends the walk with
    /// the sum so far, while a throwing count or decrement skips only that chest. Chests A (3), B
    /// (not pullable) and C (5) give decrement(3) + decrement(5).
    /// </summary>
    internal static int TotalOf( IList chests, Func<object, bool> pull, Func<object, int> count, Func<int, int> decrement )
    {
        int total = 0;
        for ( int i = 0; i < chests.Count; i++ )
        {
            object chest = chests[i];
            bool usable;
            try
            {
                usable = pull( chest );
            }
            catch ( Exception )
            {
                break;
            }

            if ( !usable )
            {
                continue;
            }

            _counts++;
            try
            {
                total += decrement( count( chest ) );
            }
            catch ( Exception )
            {
            }
        }

        return total;
    }

    /// <summary>
    /// Returns true at the first pullable chest holding at least one. Any exception ends the walk
    /// and gives false.
    /// </summary>
    internal static bool AnyOf( IList chests, Func<object, bool> pull, Func<object, int> count )
    {
        try
        {
            for ( int i = 0; i < chests.Count; i++ )
            {
                object chest = chests[i];
                if ( !pull( chest ) )
                {
                    continue;
                }

                _counts++;
                if ( count( chest ) >= 1 )
                {
                    return true;
                }
            }
        }
        catch ( Exception )
        {
        }

        return false;
    }

    /// <summary>
    /// The first call only arms the timer, since _nextStat starts at zero. Each later call past the
    /// deadline logs and resets, e.g. a first call at 12 s sets the deadline to 72 s with no log.
    /// </summary>
    private static void Stat()
    {
        float now = Time.realtimeSinceStartup;
        if ( now < _nextStat )
        {
            return;
        }

        if ( _nextStat > 0f )
        {
            Plugin.Log.LogInfo( string.Format( "{0} {1:0} s: {2} build checks answered, {3} material walks, {4} chest counts", Name, StatSeconds, _answered, _walks, _counts ) + ( _selfCheck.Value ? string.Format( "; self-check {0} MATCH, {1} DIFFERENT", _match, _different ) : "" ) );
        }

        _nextStat = now + StatSeconds;
        _counts = _walks = _answered = 0;
    }
}

/*
 * Raises the per-packet object data budget of ZDOMan.SendZDOs on a dedicated server by
 * Harmony-patching it, and reorders the forced-send batch more cheaply. Update waits for ZNet,
 * then Initialize installs the patches. Each SendZDOs call runs Before, the rewritten body (which
 * asks PayloadLimit and CheckedSize), After, then Finish. These share static state: the current
 * limit, the per-call timers and the cooldown. After grows the limit while calls are fast and
 * drops it back to vanilla under load.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

public sealed class ServerZoneStreamBlock : MonoBehaviour
{
    const string Id = "com.pup.instancecombiner.serverstream";
    /// <summary>
    /// Vanilla budget: 10 * 1024 = 10240 bytes. Rewrite finds this exact constant in the IL.
    /// </summary>
    const int Vanilla = 10 * 1024;
    static ConfigEntry<bool> enabledSetting;
    /// <summary>
    /// Static, so the limit carries over between SendZDOs calls. After grows it, and Before or
    /// After reset it.
    /// </summary>
    static int limit = Vanilla;
    static bool active;
    static int extraObjects;
    static long started;
    static long extraStarted;
    /// <summary>
    /// Time, in Stopwatch seconds, before which the limit may not grow.
    /// </summary>
    static double cooldown;
    Harmony harmony;
    bool initialized;
    ManualLogSource Logger;

    public void Setup(ConfigFile config, ManualLogSource logger)
    {
        Logger = logger;
        enabledSetting = config.Bind("ServerStreaming", "Enabled", true,
            "Dedicated server only: helps load zones by sending more object data per packet (10-20 KiB), without increasing send frequency. Extra work is bounded and packet size returns to vanilla under load. False disables packet growth. Inactive in solo and listen-host games. Does not change your Internet connection speed. Restart after editing.");
    }

    void Initialize()
    {
        initialized = true;
        // On a non-dedicated instance the component disables itself and installs no patches.
        if (!ZNet.instance.IsDedicated()) { enabled = false; return; }
        harmony = new Harmony(Id);
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOs"),
                prefix: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(Before)),
                postfix: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(After)),
                transpiler: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(Rewrite)),
                finalizer: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(Finish)));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "AddForceSendZdos"),
                prefix: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(BeforeForcedBatch)),
                transpiler: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(RewriteForcedBatch)),
                finalizer: new HarmonyMethod(typeof(ServerZoneStreamBlock), nameof(FinishForcedBatch)));
        }
        catch (Exception)
        {
            // The transpilers throw on unexpected IL. Unpatching everything here means a rejected
            // rewrite leaves no half-applied prefix or postfix behind.
            harmony.UnpatchSelf(); enabled = false;
        }
    }

    static double Seconds => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    /// <summary>
    /// __1 is SendZDOs' second argument. Raising is enabled only when it is false. A frame over 40
    /// ms, or an active cooldown, forces the vanilla limit for this call.
    /// </summary>
    static void Before(bool __1)
    {
        started = Stopwatch.GetTimestamp();
        extraStarted = 0;
        extraObjects = 0;
        active = enabledSetting.Value && !__1 && ZNet.instance != null && ZNet.instance.IsServer();
        if (!active || Seconds < cooldown || Time.unscaledDeltaTime > 0.04f) limit = Vanilla;
    }
    static int PayloadLimit()
    {
        return active ? limit : Vanilla;
    }

    /// <summary>
    /// Stands in for package.Size() in the loop's size comparison. Packages beyond vanilla size are
    /// allowed until 32 extra objects, 1 ms since the first oversize check, or 25 ms total. After
    /// that it returns limit + 1, so the package reads as over the limit.
    /// </summary>
    static int CheckedSize(ZPackage package)
    {
        var size = package.Size();
        if (!active || limit <= Vanilla || size <= Vanilla) return size;
        var now = Stopwatch.GetTimestamp();
        if (extraStarted == 0) extraStarted = now;
        var extraMilliseconds = (now - extraStarted) * 1000.0 / Stopwatch.Frequency;
        var totalMilliseconds = (now - started) * 1000.0 / Stopwatch.Frequency;
        if (extraObjects >= 32 || extraMilliseconds >= 1 || totalMilliseconds >= 25) return limit + 1;
        extraObjects++;
        return size;
    }

    static void After()
    {
        if (!active) return;
        var milliseconds = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        // Slow call or frame: reset to vanilla and block growth for 2 seconds. Otherwise, calls
        // under 15 ms add 1 KiB up to 20480. For example, 10240 reaches 20480 after ten fast
        // calls.
        if (milliseconds >= 25 || Time.unscaledDeltaTime > 0.04f) { limit = Vanilla; cooldown = Seconds + 2; }
        else if (Seconds >= cooldown && milliseconds < 15) limit = Math.Min(20 * 1024, limit + 1024);
    }
    /// <summary>
    /// Finalizer clears active even when SendZDOs throws, and passes the exception on unchanged.
    /// </summary>
    static Exception Finish(Exception __exception) { active = false; return __exception; }

    static void BeforeForcedBatch(List<ZDO> __1, out int __state) { __state = __1?.Count ?? -1; }
    /// <summary>
    /// Takes the same stack arguments as List.Insert(0, zdo) but appends. The index is ignored.
    /// </summary>
    static void AppendForcedZdo(List<ZDO> list, int index, ZDO zdo) { list.Add(zdo); }
    static void RestoreForcedOrder(List<ZDO> list, int originalCount)
    {
        if (list == null || originalCount < 0 || list.Count <= originalCount)
            return;
        // Turns the appended order back into the order of repeated front inserts. Example: [a,b]
        // with x then y appended gives [a,b,x,y]. Reversing the first 2 gives [b,a,x,y], and
        // reversing all gives [y,x,a,b], which matches inserting x then y at index 0.
        list.Reverse(0, originalCount);
        list.Reverse();
    }
    static Exception FinishForcedBatch(List<ZDO> __1, int __state, Exception __exception)
    {
        RestoreForcedOrder(__1, __state);
        return __exception;
    }

    static IEnumerable<CodeInstruction> RewriteForcedBatch(IEnumerable<CodeInstruction> source)
    {
        var code = source.ToList();
        var insert = AccessTools.Method(typeof(List<ZDO>), nameof(List<ZDO>.Insert));
        var insertions = code.Select((c, i) => (c, i)).Where(x => x.c.Calls(insert)).ToArray();
        // Requires exactly one Insert call, with a constant 0 pushed two instructions before it as
        // the index.
        if (insertions.Length != 1 || insertions[0].i < 2 || code[insertions[0].i - 2].opcode != OpCodes.Ldc_I4_0)
            throw new InvalidOperationException("Unexpected AddForceSendZdos IL; original behavior retained");
        insertions[0].c.opcode = OpCodes.Call;
        insertions[0].c.operand = AccessTools.Method(typeof(ServerZoneStreamBlock), nameof(AppendForcedZdo));
        return code;
    }

    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
    {
        var code = source.ToList();
        var limits = code.Select((c, i) => (c, i)).Where(x => x.c.opcode == OpCodes.Ldc_I4 && Equals(x.c.operand, Vanilla)).ToArray();
        var sizes = code.Select((c,i)=>(c,i)).Where(x=>x.c.Calls(AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Size)))).ToArray();
        // Requires exactly two 10240 constants, the second used as 10240 - local 0. It also
        // requires one Size call followed by a compare-and-branch against local 1.
        if (limits.Length != 2 || sizes.Length != 1 ||
            code[limits[1].i + 1].opcode != OpCodes.Ldloc_0 || code[limits[1].i + 2].opcode != OpCodes.Sub ||
            code[sizes[0].i + 1].opcode != OpCodes.Ldloc_1 ||
            (code[sizes[0].i + 2].opcode != OpCodes.Ble_S && code[sizes[0].i + 2].opcode != OpCodes.Ble))
            throw new InvalidOperationException("Unexpected SendZDOs IL; original behavior retained");
        limits[1].c.opcode = OpCodes.Call;
        limits[1].c.operand = AccessTools.Method(typeof(ServerZoneStreamBlock), nameof(PayloadLimit));
        sizes[0].c.opcode = OpCodes.Call;
        sizes[0].c.operand = AccessTools.Method(typeof(ServerZoneStreamBlock), nameof(CheckedSize));
        return code;
    }

    /// <summary>
    /// Initialization waits until ZNet.instance exists and runs only once.
    /// </summary>
    void Update() { if (!initialized) { if (ZNet.instance != null) Initialize(); return; } }
    void OnDestroy() { harmony?.UnpatchSelf(); }
}

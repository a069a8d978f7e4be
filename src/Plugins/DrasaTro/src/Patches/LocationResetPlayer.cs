/*
 * Lets a player reset the dungeon nearest to them from chat by calling Venture Location Reset's
 * TryReset through reflection. TryConsume takes the command and gets the rules: the local config
 * on a server or with no network, or the server's rules received by RPC on a client. Run then
 * finds and inspects the nearest location proxy and scans its area, and the reset is blocked,
 * confirmed through a popup, or started. StartReset checks the cooldown ledger directly on a
 * server; a client stores the target in _pending, sends Consume, and finishes when the Consumed
 * reply comes back. Bind must run first, and EnsureRpc must run for each new ZRoutedRpc instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrasaTro.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DrasaTro;

/// <summary>
/// Lets players reset the nearest dungeon from chat through Venture Location Reset's TryReset.
/// </summary>
static class LocationResetPlayer
{
    /// <summary>
    /// BindReset looks this GUID up in Chainloader.PluginInfos to find the reset plugin's assembly.
    /// </summary>
    internal const string LocationResetGuid = "com.orianaventure.mod.LocationReset";
    /// <summary>
    /// If a plugin with this GUID is loaded, Run refuses to reset sky dungeons.
    /// </summary>
    const string DungeonSplitterGuid = "dungeon_splitter";
    /// <summary>
    /// Routed RPC names. The server pushes Policy, clients ask for it with PolicyRequest, clients
    /// claim a cooldown slot with Consume, and the server answers with Consumed.
    /// </summary>
    const string PolicyRpc = "DrasaTro.DungeonReset.Policy";
    const string PolicyRequestRpc = "DrasaTro.DungeonReset.PolicyRequest";
    const string ConsumeRpc = "DrasaTro.DungeonReset.Consume";
    const string ConsumedRpc = "DrasaTro.DungeonReset.Consumed";
    /// <summary>
    /// Scan treats root objects at or above this height as part of a sky area; Inspect uses a
    /// strict greater-than test for the generator.
    /// </summary>
    const float SkyHeight = 4000f;

    /// <summary>
    /// Cooldown records, used only where the code runs as server: in OnConsume and in the server
    /// branch of StartReset.
    /// </summary>
    static readonly CooldownLedger Ledger = new();
    static Plugin? _plugin;
    static MethodInfo? _tryReset;
    static PropertyInfo? _instanceProperty;
    static ConfigEntry<bool>? _enabled;
    static ConfigEntry<int>? _cooldownMinutes;
    static ConfigEntry<string>? _confirmation;
    static ConfigEntry<float>? _searchRadius;
    static ZRoutedRpc? _rpc;
    /// <summary>
    /// Set while a policy request is outstanding so RequestPolicy sends only one; PolicyTimeout
    /// clears it after 5 seconds with no reply.
    /// </summary>
    static bool _policyRequested;
    static bool _policyMissing;
    /// <summary>
    /// _popup is true while the confirmation dialog is shown; _closing makes sure only the first
    /// Answer callback acts.
    /// </summary>
    static bool _popup;
    static bool _closing;
    /// <summary>
    /// Time the Consume RPC was sent; TryConsume drops _pending after 5 seconds.
    /// </summary>
    static float _pendingSince;
    static Rules? _remote;
    static DungeonCandidate? _pending;
    /// <summary>
    /// True only when both the Instance property and the TryReset method were resolved.
    /// </summary>
    internal static bool ResetReady { get; private set; }

    /// <summary>
    /// Immutable snapshot of the reset settings, taken from local config or from the server's
    /// Policy RPC.
    /// </summary>
    sealed class Rules
    {
        public Rules(bool enabled, int cooldownMinutes, ConfirmationMode confirmation, float searchRadius)
        {
            Enabled = enabled;
            CooldownMinutes = cooldownMinutes;
            Confirmation = confirmation;
            SearchRadius = searchRadius;
        }
        public bool Enabled { get; }
        public int CooldownMinutes { get; }
        public ConfirmationMode Confirmation { get; }
        public float SearchRadius { get; }
    }

    /// <summary>
    /// Nearest reset target with its area radii; Scan fills in the settable flags.
    /// </summary>
    sealed class DungeonCandidate
    {
        public DungeonCandidate(LocationProxy proxy, int hash, string name, bool sky, Vector3 entrance,
            float groundRadius, float skyRadius, DungeonGenerator? generator)
        {
            Proxy = proxy;
            Hash = hash;
            Name = name;
            Sky = sky;
            Entrance = entrance;
            GroundRadius = groundRadius;
            SkyRadius = skyRadius;
            Generator = generator;
        }
        public LocationProxy Proxy { get; }
        public int Hash { get; }
        public string Name { get; }
        public bool Sky { get; }
        public Vector3 Entrance { get; }
        public float GroundRadius { get; }
        public float SkyRadius { get; }
        public DungeonGenerator? Generator { get; }
        public bool PlayersInArea { get; set; }
        public bool NearbyActivity { get; set; }
        public bool Grave { get; set; }
        public bool PlayerPiece { get; set; }
        public bool Terrain { get; set; }
    }

    internal static void Bind(Plugin plugin)
    {
        _plugin = plugin;
        _enabled = plugin.Config.Bind("Location reset", "Enabled", true,
            "Allow players to reset the nearest dungeon from chat with resetdungeon. " +
            "Turn this off to leave dungeon resets to Venture Location Reset's admin console command.");
        _cooldownMinutes = plugin.Config.Bind("Location reset", "Cooldown minutes", 10,
            new ConfigDescription("Minutes a player must wait between force resets. 0 disables the limit.",
                new AcceptableValueRange<int>(0, 1440)));
        // Stored as a string; LocalRules parses it and falls back to OnNearbyActivity if the value
        // can't be parsed.
        _confirmation = plugin.Config.Bind("Location reset", "Require confirmation", "On nearby activity",
            new ConfigDescription(
                "Always asks before every reset. On nearby activity asks when a grave, player-built piece, or terrain change is in the reset area. " +
                "Never skips the dialog. A player inside the area always blocks the reset.",
                new AcceptableValueList<string>("Always", "On nearby activity", "Never")));
        _searchRadius = plugin.Config.Bind("Location reset", "Search radius", 20f,
            new ConfigDescription("How close a player must be to a dungeon entrance, in meters.",
                new AcceptableValueRange<float>(LocationResetRules.MinSearchRadius, LocationResetRules.MaxSearchRadius)));
        BindReset();
    }

    /// <summary>
    /// Resolves the reset plugin's singleton and method once. If the plugin is absent, ResetReady
    /// stays false and TryConsume ignores the command.
    /// </summary>
    static void BindReset()
    {
        ResetReady = false;
        if (!Chainloader.PluginInfos.TryGetValue(LocationResetGuid, out var info) || info.Instance == null)
        {
            Plugin.Log.LogInfo("Venture Location Reset is not loaded. Player dungeon reset is idle.");
            return;
        }
        var type = info.Instance.GetType().Assembly.GetType("VentureValheim.LocationReset.LocationReset");
        _instanceProperty = type?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        // The lookup uses the exact signature (LocationProxy, int, bool), which Finish calls with
        // the proxy, the location hash and true.
        _tryReset = type?.GetMethod("TryReset", new[] { typeof(LocationProxy), typeof(int), typeof(bool) });
        ResetReady = _instanceProperty != null && _tryReset != null;
        if (ResetReady) Plugin.Log.LogInfo("Player dungeon reset is available.");
        else Plugin.Log.LogWarning("Venture Location Reset is loaded, but TryReset could not be found.");
    }

    /// <summary>
    /// Returns false only when the text isn't the command or reset isn't ready. Every other path
    /// shows a message or starts work, and returns true.
    /// </summary>
    internal static bool TryConsume(string text)
    {
        if (!LocationResetRules.IsResetDungeonCommand(text)) return false;
        if (!ResetReady) return false;
        // Clears a stale flag when the dialog closed without either callback running.
        if (_popup && !UnifiedPopup.IsVisible()) _popup = false;
        // A Consume reply that hasn't arrived expires. A second command 3 seconds after sending is
        // still refused as pending; at 6 seconds the old target is dropped.
        if (_pending != null && Time.time - _pendingSince > 5f) _pending = null;
        if (_popup || _pending != null)
        {
            Say("A dungeon reset is already pending.");
            return true;
        }
        if (!TryRules(out var rules, out var unavailable))
        {
            Say(unavailable);
            return true;
        }
        if (!rules.Enabled)
        {
            Say("Player dungeon reset is turned off.");
            return true;
        }
        Run(rules);
        return true;
    }

    /// <summary>
    /// Handlers are registered once per ZRoutedRpc instance. A new instance also clears the cached
    /// server rules and request flags, so rules from an earlier session are not reused.
    /// </summary>
    internal static void EnsureRpc()
    {
        if (_rpc == ZRoutedRpc.instance || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<bool, int, int, float>(PolicyRpc, OnPolicy);
        ZRoutedRpc.instance.Register(PolicyRequestRpc, OnPolicyRequest);
        ZRoutedRpc.instance.Register(ConsumeRpc, OnConsume);
        ZRoutedRpc.instance.Register<bool, int>(ConsumedRpc, OnConsumed);
        _rpc = ZRoutedRpc.instance;
        _remote = null;
        _policyRequested = false;
        _policyMissing = false;
    }

    /// <summary>
    /// Sends this machine's local rules to one peer, with the confirmation mode sent as an int.
    /// </summary>
    internal static void SendPolicy(long peerId)
    {
        EnsureRpc();
        if (ZRoutedRpc.instance == null) return;
        var rules = LocalRules();
        ZRoutedRpc.instance.InvokeRoutedRPC(peerId, PolicyRpc,
            rules.Enabled, rules.CooldownMinutes, (int)rules.Confirmation, rules.SearchRadius);
    }

    /// <summary>
    /// Only clients request rules, and only when none are cached and no request is outstanding.
    /// </summary>
    internal static void RequestPolicy()
    {
        EnsureRpc();
        if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
        if (_remote != null || _policyRequested) return;
        _policyRequested = true;
        ZRoutedRpc.instance.InvokeRoutedRPC(PolicyRequestRpc);
        _plugin!.StartCoroutine(PolicyTimeout());
    }

    /// <summary>
    /// After 5 seconds with no policy, marks it missing and allows another request; the next
    /// TryRules call sends that request.
    /// </summary>
    static IEnumerator PolicyTimeout()
    {
        yield return new WaitForSeconds(5f);
        if (_remote == null)
        {
            _policyMissing = true;
            _policyRequested = false;
        }
    }

    /// <summary>
    /// A connected client must have the server's rules. Until they arrive it requests them and
    /// returns false with a message. rules is still assigned so the out parameter is set.
    /// </summary>
    static bool TryRules(out Rules rules, out string unavailable)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            if (_remote == null)
            {
                RequestPolicy();
                rules = LocalRules();
                unavailable = _policyMissing
                    ? "This server does not allow player dungeon resets."
                    : "Still waiting on the server for dungeon reset rules.";
                return false;
            }
            rules = _remote;
            unavailable = "";
            return true;
        }
        rules = LocalRules();
        unavailable = "";
        return true;
    }

    /// <summary>
    /// Null config entries fall back to enabled, no cooldown and 20 m. A negative cooldown is
    /// raised to 0, and the radius is clamped to the allowed range.
    /// </summary>
    static Rules LocalRules()
    {
        if (!LocationResetRules.TryParseConfirmation(_confirmation?.Value, out var confirmation))
            confirmation = ConfirmationMode.OnNearbyActivity;
        return new Rules(_enabled?.Value ?? true,
            Math.Max(0, _cooldownMinutes?.Value ?? 0),
            confirmation,
            LocationResetRules.ClampSearchRadius(_searchRadius?.Value ?? 20f));
    }

    /// <summary>
    /// A confirmation value outside the enum's range maps to OnNearbyActivity. Cooldown and radius
    /// are clamped the same way as in LocalRules.
    /// </summary>
    static void OnPolicy(long sender, bool enabled, int cooldownMinutes, int confirmation, float searchRadius)
    {
        if (confirmation < 0 || confirmation > (int)ConfirmationMode.Never) confirmation = (int)ConfirmationMode.OnNearbyActivity;
        _remote = new Rules(enabled, Math.Max(0, cooldownMinutes), (ConfirmationMode)confirmation,
            LocationResetRules.ClampSearchRadius(searchRadius));
        _policyMissing = false;
    }

    static void OnPolicyRequest(long sender)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        SendPolicy(sender);
    }

    /// <summary>
    /// Server side of the cooldown check, keyed by the sender's peer id. A disabled policy replies
    /// with -1 seconds, which OnConsumed reads as "turned off".
    /// </summary>
    static void OnConsume(long sender)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var rules = LocalRules();
        if (!rules.Enabled)
        {
            Reply(sender, false, -1);
            return;
        }
        var decision = Ledger.TryStart(sender, DateTimeOffset.UtcNow, rules.CooldownMinutes);
        Reply(sender, decision.Allowed, decision.RemainingSeconds);
    }

    /// <summary>
    /// _pending is cleared before any check, so a second reply for the same request finds no target
    /// and does nothing.
    /// </summary>
    static void OnConsumed(long sender, bool allowed, int remainingSeconds)
    {
        var target = _pending;
        _pending = null;
        if (target == null) return;
        if (!allowed)
        {
            // For example, 90 seconds is shown by RemainingText as 2 minutes.
            Say(remainingSeconds < 0 ? "Player dungeon reset is turned off." : RemainingText(remainingSeconds));
            return;
        }
        // Scans again, because players may have entered the area while waiting for the server.
        if (PlayersInArea(target))
        {
            Say("A player is in the reset area.");
            return;
        }
        Finish(target);
    }

    static void Reply(long sender, bool allowed, int remainingSeconds)
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ConsumedRpc, allowed, remainingSeconds);
    }

    /// <summary>
    /// Order of checks: local player and zone system, nearest candidate, the Dungeon Splitter limit
    /// on sky dungeons, ownership of the generator, then the area scan and decision.
    /// </summary>
    static void Run(Rules rules)
    {
        var player = Player.m_localPlayer;
        if (player == null || ZoneSystem.instance == null)
        {
            Say("Dungeon reset is not available yet.");
            return;
        }
        var target = FindNearest(player.transform.position, rules.SearchRadius);
        if (target == null)
        {
            Say("No dungeon is close enough to reset.");
            return;
        }
        if (target.Sky && Chainloader.PluginInfos.ContainsKey(DungeonSplitterGuid))
        {
            Say("Sky dungeons cannot be reset while Dungeon Splitter is installed.");
            return;
        }
        // OwnsGenerator also returns true when the candidate has no generator in the scene.
        if (!OwnsGenerator(target.Generator))
        {
            Say("This dungeon is not loaded on your client yet.");
            return;
        }
        // Scan fills PlayersInArea and NearbyActivity for Decide, and the flags PopupBody lists.
        Scan(target);
        var decision = LocationResetRules.Decide(target.PlayersInArea, target.NearbyActivity, rules.Confirmation);
        if (decision == ResetDecision.Block) Say("A player is in the reset area.");
        else if (decision == ResetDecision.Ask) Ask(target, rules);
        else StartReset(target, rules);
    }

    /// <summary>
    /// Both popup callbacks capture this target and these rules. The full-screen cover is hidden
    /// after the push.
    /// </summary>
    static void Ask(DungeonCandidate target, Rules rules)
    {
        if (!UnifiedPopup.IsAvailable())
        {
            Say("The confirmation dialog is not available.");
            return;
        }
        _popup = true;
        _closing = false;
        UnifiedPopup.Push(new YesNoPopup(
            "Reset dungeon?",
            PopupBody(target),
            () => Answer(target, rules, true),
            () => Answer(target, rules, false),
            false,
            false));
        HideCover();
    }

    /// <summary>
    /// Only the first answer is acted on. The popup is popped on the next frame by a coroutine
    /// rather than inside its own button callback.
    /// </summary>
    static void Answer(DungeonCandidate target, Rules rules, bool accepted)
    {
        if (_closing) return;
        _closing = true;
        _plugin!.StartCoroutine(AnswerNextFrame(target, rules, accepted));
    }

    static IEnumerator AnswerNextFrame(DungeonCandidate target, Rules rules, bool accepted)
    {
        yield return null;
        _popup = false;
        _closing = false;
        if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
        if (accepted) Confirm(target, rules);
    }

    static void HideCover()
    {
        var cover = UnifiedPopup.instance != null ? UnifiedPopup.instance.fullScreenBackgroundCover : null;
        if (cover != null) cover.SetActive(false);
    }

    /// <summary>
    /// Ownership and players are checked again, since either may have changed while the dialog was
    /// open.
    /// </summary>
    static void Confirm(DungeonCandidate target, Rules rules)
    {
        _popup = false;
        if (!OwnsGenerator(target.Generator))
        {
            Say("This dungeon is not loaded on your client yet.");
            return;
        }
        if (PlayersInArea(target))
        {
            Say("A player is in the reset area.");
            return;
        }
        StartReset(target, rules);
    }

    /// <summary>
    /// A server checks its own cooldown, keyed by the local player's ID, and resets at once. A
    /// client stores the target and waits for OnConsumed.
    /// </summary>
    static void StartReset(DungeonCandidate target, Rules rules)
    {
        if (ZNet.instance == null)
        {
            Say("Dungeon reset is not available yet.");
            return;
        }
        if (ZNet.instance.IsServer())
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var decision = Ledger.TryStart(player.GetPlayerID(), DateTimeOffset.UtcNow, rules.CooldownMinutes);
            if (!decision.Allowed)
            {
                Say(RemainingText(decision.RemainingSeconds));
                return;
            }
            Finish(target);
        }
        else
        {
            if (ZRoutedRpc.instance == null)
            {
                Say("Dungeon reset is not available yet.");
                return;
            }
            _pending = target;
            _pendingSince = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(ConsumeRpc);
        }
    }

    /// <summary>
    /// The singleton is read again on each call. Exceptions from the reflected call are logged and
    /// reported as a failure.
    /// </summary>
    static void Finish(DungeonCandidate target)
    {
        if (target.Proxy == null || _tryReset == null || _instanceProperty == null)
        {
            Say("The dungeon reset failed.");
            return;
        }
        var instance = _instanceProperty.GetValue(null);
        if (instance == null)
        {
            Say("The dungeon reset failed.");
            return;
        }
        try
        {
            // The third argument is always true here.
            _tryReset.Invoke(instance, new object[] { target.Proxy, target.Hash, true });
        }
        catch (Exception error)
        {
            Plugin.Log.LogError(error);
            Say("The dungeon reset failed.");
            return;
        }
        Say($"Resetting {target.Name}.");
        Plugin.Log.LogInfo($"Player reset {target.Name} at {target.Entrance}.");
    }

    /// <summary>
    /// Looks only at root objects and compares horizontal distance. Inspect runs only for a proxy
    /// closer than the current best, and an equal distance keeps the earlier one. With radius 20,
    /// proxies at 15 m and then 8 m: 15 is taken first, then 8 replaces it.
    /// </summary>
    static DungeonCandidate? FindNearest(Vector3 playerPosition, float radius)
    {
        DungeonCandidate? nearest = null;
        var nearestDistance = radius;
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            var proxy = root.GetComponent<LocationProxy>();
            if (proxy == null) continue;
            var entrance = proxy.transform.position;
            if (!InRange(playerPosition, entrance, radius)) continue;
            var distance = HorizontalDistance(playerPosition, entrance);
            if (nearest != null && distance >= nearestDistance) continue;
            var candidate = Inspect(proxy, entrance);
            if (candidate == null) continue;
            nearest = candidate;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// Returns null for a proxy with no location hash, an invalid prefab, or a location that is
    /// neither a sky dungeon nor has a generator. A prefab that wasn't loaded is loaded here and
    /// released in finally.
    /// </summary>
    static DungeonCandidate? Inspect(LocationProxy proxy, Vector3 entrance)
    {
        var hash = LocationHash(proxy);
        if (hash == 0 || ZoneSystem.instance == null) return null;
        var location = ZoneSystem.instance.GetLocation(hash);
        if (location == null || !location.m_prefab.IsValid) return null;
        var unloadPrefab = false;
        if (!location.m_prefab.IsLoaded)
        {
            location.m_prefab.Load();
            unloadPrefab = true;
        }
        try
        {
            var prefab = location.m_prefab.Asset;
            if (prefab == null) return null;
            var component = prefab.GetComponent<Location>();
            if (component == null) return null;
            var generator = component.m_generator;
            // A location counts as sky if it has an interior, or if its generator sits above
            // SkyHeight.
            var sky = component.m_hasInterior ||
                (generator != null && generator.transform.position.y > SkyHeight);
            if (!sky && generator == null) return null;
            var center = generator != null ? generator.transform.localPosition : Vector3.zero;
            var ground = location.m_exteriorRadius;
            var skyRadius = location.m_interiorRadius;
            // The generator's local offset from the prefab points to where its scene copy should
            // be. It is searched for within the larger of the two radii.
            var owned = FindGenerator(entrance + center, Mathf.Max(ground, skyRadius));
            if (owned != null)
            {
                if (sky)
                {
                    // When a scene generator is found, a sky area uses the generator's zone
                    // half-diagonal, while a ground area gains 5 m.
                    skyRadius = DungeonRadius(owned);
                }
                else
                {
                    ground += 5;
                }
            }
            var name = string.IsNullOrEmpty(location.m_prefabName) ? "dungeon" : location.m_prefabName;
            return new DungeonCandidate(proxy, hash, name, sky, entrance, ground, skyRadius, owned);
        }
        finally
        {
            if (unloadPrefab) location.m_prefab.Release();
        }
    }

    /// <summary>
    /// Returns 0 when the proxy's view or ZDO is invalid; Inspect treats 0 as no location.
    /// </summary>
    static int LocationHash(LocationProxy proxy)
    {
        var view = proxy.m_nview;
        if (view == null || !view.IsValid()) return 0;
        var zdo = view.GetZDO();
        return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_location);
    }

    /// <summary>
    /// Returns the first root generator within the horizontal radius, not the nearest one.
    /// </summary>
    static DungeonGenerator? FindGenerator(Vector3 center, float radius)
    {
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            var generator = root.GetComponent<DungeonGenerator>();
            if (generator == null) continue;
            if (InRange(center, root.transform.position, radius)) return generator;
        }
        return null;
    }

    /// <summary>
    /// Half the diagonal of the zone footprint. A 64 by 64 zone gives sqrt(32² + 32²), about 45.25
    /// m.
    /// </summary>
    static float DungeonRadius(DungeonGenerator generator)
    {
        var size = generator.m_zoneSize;
        var halfWidth = size.x / 2f;
        var halfDepth = size.z / 2f;
        return Mathf.Sqrt(halfWidth * halfWidth + halfDepth * halfDepth);
    }

    /// <summary>
    /// Each root object in the area is counted under the first match: player, tombstone, then a
    /// piece with a nonzero creator. Sky objects count only for a sky target, using SkyRadius
    /// around the entrance; terrain modifiers are checked against GroundRadius at any height.
    /// </summary>
    static void Scan(DungeonCandidate target)
    {
        var players = false;
        var grave = false;
        var piece = false;
        var terrain = false;
        var local = Player.m_localPlayer;
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            var position = root.transform.position;
            var sky = position.y >= SkyHeight;
            var inArea = sky
                ? target.Sky && InRange(target.Entrance, position, target.SkyRadius)
                : InRange(target.Entrance, position, target.GroundRadius);
            if (!inArea) continue;
            var player = root.GetComponent<Player>();
            if (player != null)
            {
                // The local player on the ground near the entrance does not block, but the local
                // player in the sky area does.
                if (sky || player != local) players = true;
                continue;
            }
            if (root.GetComponent<TombStone>() != null)
            {
                grave = true;
                continue;
            }
            var built = root.GetComponent<Piece>();
            if (built != null && built.GetCreator() != 0)
            {
                piece = true;
                continue;
            }
        }
        var changes = TerrainModifier.GetAllInstances();
        if (changes != null)
        {
            foreach (var change in changes)
            {
                if (change == null) continue;
                if (InRange(target.Entrance, change.transform.position, target.GroundRadius)) terrain = true;
            }
        }
        target.PlayersInArea = players;
        target.NearbyActivity = grave || piece || terrain;
        target.Grave = grave;
        target.PlayerPiece = piece;
        target.Terrain = terrain;
    }

    /// <summary>
    /// Rescans, which overwrites every flag on the target.
    /// </summary>
    static bool PlayersInArea(DungeonCandidate target)
    {
        Scan(target);
        return target.PlayersInArea;
    }

    /// <summary>
    /// A candidate with no generator passes. Otherwise this client must own the generator's valid
    /// network view.
    /// </summary>
    static bool OwnsGenerator(DungeonGenerator? generator)
    {
        if (generator == null) return true;
        var view = generator.m_nview;
        return view != null && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// Horizontal test that ignores y. It compares squared distances, and the boundary counts as in
    /// range.
    /// </summary>
    static bool InRange(Vector3 center, Vector3 position, float radius)
    {
        var x = center.x - position.x;
        var z = center.z - position.z;
        return x * x + z * z <= radius * radius;
    }

    static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        var x = a.x - b.x;
        var z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>
    /// For example, with graves and terrain changes found, the body adds "This will remove graves
    /// and terrain changes in the reset area."
    /// </summary>
    static string PopupBody(DungeonCandidate target)
    {
        var body = $"Reset {target.Name}?";
        var changes = new List<string>();
        if (target.Grave) changes.Add("graves");
        if (target.PlayerPiece) changes.Add("player-built pieces");
        if (target.Terrain) changes.Add("terrain changes");
        return changes.Count == 0 ? body : $"{body}\n\nThis will remove {Join(changes)} in the reset area.";
    }

    /// <summary>
    /// Callers pass at least one part. Three parts become "graves, player-built pieces, and terrain
    /// changes".
    /// </summary>
    static string Join(List<string> parts)
    {
        if (parts.Count == 1) return parts[0];
        if (parts.Count == 2) return $"{parts[0]} and {parts[1]}";
        return $"{string.Join(", ", parts.GetRange(0, parts.Count - 1))}, and {parts[parts.Count - 1]}";
    }

    /// <summary>
    /// Under a minute shows exact seconds. Otherwise minutes are rounded up: 61 seconds becomes 2
    /// minutes, 120 stays 2.
    /// </summary>
    static string RemainingText(int seconds)
    {
        if (seconds < 60) return $"You can reset a dungeon again in {seconds} {(seconds == 1 ? "second" : "seconds")}.";
        var minutes = (seconds + 59) / 60;
        return $"You can reset a dungeon again in {minutes} {(minutes == 1 ? "minute" : "minutes")}.";
    }

    /// <summary>
    /// Shows a centered message only when a local player exists, and always writes the text to the
    /// log.
    /// </summary>
    static void Say(string text)
    {
        var player = Player.m_localPlayer;
        if (player != null) player.Message(MessageHud.MessageType.Center, text);
        Plugin.Log.LogInfo(text);
    }
}

/*
 * Runs an in-game coin shop. Opening luggage pays coins through a Harmony postfix, and an IMGUI
 * window sells configured items, which go to the pockets, the backpack or the hand. Awake binds
 * the BepInEx config, patches the luggage event and builds the shop list. It then starts audio and
 * UI loading, the hotkey poll and a host watchdog, and registers for Photon callbacks. The room's
 * master client publishes its settings as a Base64 room property, and other clients apply it to
 * their config entries without saving before enabling the shop. The allowSummitShop flag gates
 * hotkeys, coin awards and purchases, and any change to coins or to the item list invalidates the
 * cached layout and affordability data that OnGUI draws from.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PhotonCustomPropsUtils;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;

#endregion
namespace PEAKSHOP;

/// <summary>
/// HardDependency makes BepInEx refuse to load this plugin without that one, which supplies the
/// manager used to publish and receive the shopConfig room property.
/// </summary>
[BepInDependency("com.snosz.photoncustompropsutils", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("dratevia.PEAKShop", "PEAKSHOP", "0.1.0")]
public class Plugin : BaseUnityPlugin, IInRoomCallbacks, IConnectionCallbacks, IMatchmakingCallbacks
{
    /// <summary>
    /// Serves as both the Harmony instance ID, so UnpatchSelf removes only these patches, and the
    /// key for the Photon props manager.
    /// </summary>
    public const string Id = "dratevia.PEAKShop";

    // Configuration dictionaries
    private readonly Dictionary<string, ConfigEntry<bool>> itemEnableConfigs = new();

    /// <summary>
    /// Keyed by the unsanitized display name, although the config file key is sanitized.
    /// PackConfigData sends these display names, and UnpackConfigData matches them against the same
    /// dictionaries.
    /// </summary>
    private readonly Dictionary<string, ConfigEntry<int>> itemPriceConfigs = new();
    /// <summary>
    /// Keys are either a spawn pool name ("LuggageAncient", "LuggageCursed", "RespawnCoffin") or
    /// "Biome_LuggageType", the same strings GetLuggageConfigKey builds. OnLuggageOpened needs a
    /// key in both this dictionary and the max one before it awards anything.
    /// </summary>
    private readonly Dictionary<string, ConfigEntry<int>> luggageMinConfigs = new();
    private readonly Dictionary<string, ConfigEntry<int>> luggageMaxConfigs = new();

    // Items currently offered in the shop
    private readonly Dictionary<string, (int price, ushort itemID, string prefabName)> shopItems = new();

    // All available items (item name -> (price, itemID, prefabName, enabled))
    private readonly Dictionary<string, (int price, ushort itemID, string prefabName, bool enabled)> allItems = new()
    {
        { "Airline Food", (15, 0, "Airline Food", true) },
        { "Anti-Rope Spool", (25, 1, "Anti-Rope Spool", true) },
        { "Antidote", (25, 2, "Antidote", true) },
        { "Green Crispberry", (0, 3, "Green Crispberry", false) },
        { "Red Crispberry", (5, 4, "Red Crispberry", true) },
        { "Yellow Crispberry", (7, 5, "Yellow Crispberry", true) },
        { "Backpack", (25, 6, "Backpack", true) },
        { "Bandages", (5, 7, "Bandages", true) },
        { "Beehive", (20, 8, "Beehive", false) },
        { "Blue Berrynana", (10, 9, "Blue Berrynana", true) },
        { "Brown Berrynana", (10, 10, "Brown Berrynana", true) },
        { "Pink Berrynana", (0, 11, "Pink Berrynana", false) },
        { "Yellow Berrynana", (5, 12, "Yellow Berrynana", true) },
        { "Bing Bong", (0, 13, "Bing Bong", false) },
        { "Binoculars", (0, 14, "Binoculars", false) },
        { "Bugle", (1, 15, "Bugle", true) },
        { "Bugle of Friendship", (10, 16, "Bugle of Friendship", true) },
        { "Chain Launcher", (25, 17, "Chain Launcher", true) },
        { "Piton", (20, 18, "Piton", true) },
        { "Black Clusterberry", (5, 19, "Black Clusterberry", true) },
        { "Red Clusterberry", (10, 20, "Red Clusterberry", true) },
        { "Yellow Clusterberry", (5, 21, "Yellow Clusterberry", true) },
        { "Green Clusterberry", (10, 22, "Green Clusterberry", true) },
        { "Compass", (0, 23, "Compass", false) },
        { "Cure-All", (20, 24, "Cure-All", true) },
        { "Cursed Skull", (5, 25, "Cursed Skull", true) },
        { "Egg", (0, 26, "Egg", false) },
        { "Energy Drink", (5, 27, "Energy Drink", true) },
        { "Stick", (0, 28, "Stick", false) },
        { "First Aid Kit", (10, 29, "First Aid Kit", true) },
        { "Checkpoint Flag", (0, 30, "Checkpoint Flag", false) },
        { "Basketball", (0, 31, "Basketball", false) },
        { "Flare", (1, 32, "Flare", true) },
        { "Granola Bar", (7, 33, "Granola Bar", true) },
        { "Guidebook", (0, 34, "Guidebook", false) },
        { "Heat Pack", (5, 35, "Heat Pack", true) },
        { "Coconut", (4, 36, "Coconut", true) },
        { "Balloon Bunch", (18, 37, "Balloon Bunch", true) },
        { "Honeycomb", (7, 38, "Honeycomb", true) },
        { "Berrynana Peel (Pink)", (0, 39, "Berrynana Peel (Pink)", false) },
        { "Purple Kingberry", (10, 40, "Purple Kingberry", true) },
        { "Yellow Kingberry", (0, 41, "Yellow Kingberry", false) },
        { "Lantern", (5, 42, "Lantern", true) },
        { "Faerie Lantern", (15, 43, "Faerie Lantern", true) },
        { "Big Lollipop", (7, 44, "Big Lollipop", true) },
        { "Magic Bean", (7, 45, "Magic Bean", true) },
        { "Marshmallow", (7, 46, "Marshmallow", true) },
        { "Ancient Idol", (50, 47, "Ancient Idol", false) },
        { "Cactus", (0, 48, "Cactus", false) },
        { "Scroll", (0, 49, "Scroll", false) },
        { "Torn Page (Intro)", (0, 50, "Torn Page (Intro)", false) },
        { "Weird Shroom", (0, 51, "Weird Shroom", false) },
        { "Torn Page (Campfire)", (0, 52, "Torn Page (Campfire)", false) },
        { "Torn Page (Revival)", (0, 53, "Torn Page (Revival)", false) },
        { "Torn Page (Crashout)", (0, 54, "Torn Page (Crashout)", false) },
        { "Coconut Half", (2, 55, "Coconut Half", true) },
        { "Green Kingberry", (0, 56, "Green Kingberry", false) },
        { "Big Egg", (10, 57, "Big Egg", true) },
        { "Pandora's Lunchbox", (25, 58, "Pandora's Lunchbox", true) },
        { "Passport", (0, 59, "Passport", false) },
        { "Scorchberry", (5, 60, "Scorchberry", true) },
        { "Pirate's Compass", (10, 61, "Pirate's Compass", true) },
        { "Portable Stove", (10, 62, "Portable Stove", true) },
        { "Rope Cannon", (25, 63, "Rope Cannon", true) },
        { "Anti-Rope Cannon", (25, 64, "Anti-Rope Cannon", true) },
        { "Rope Spool", (10, 65, "Rope Spool", true) },
        { "Scout Cookies", (15, 66, "Scout Cookies", true) },
        { "Scout Effigy", (25, 67, "Scout Effigy", true) },
        { "Shelf Fungus", (10, 68, "Shelf Fungus", true) },
        { "Conch", (0, 69, "Conch", false) },
        { "Blowgun", (10, 70, "Blowgun", true) },
        { "Sports Drink", (10, 71, "Sports Drink", true) },
        { "Stone", (0, 72, "Stone", false) },
        { "Trail Mix", (7, 73, "Trail Mix", true) },
        { "Warp Compass", (15, 74, "Warp Compass", true) },
        { "Orange Winterberry", (5, 75, "Orange Winterberry", true) },
        { "Yellow Winterberry", (10, 76, "Yellow Winterberry", true) },
        { "Scoutmaster's Bugle", (0, 77, "Scoutmaster's Bugle", false) },
        { "Megaphone", (0, 78, "Megaphone", false) },
        { "Bounce Fungus", (5, 79, "Bounce Fungus", true) },
        { "Torn Page (Blank)", (0, 80, "Torn Page (Blank)", false) },
        { "Medicinal Root", (5, 81, "Medicinal Root", true) },
        { "Torn Page (Mushrooms)", (0, 82, "Torn Page (Mushrooms)", false) },
        { "Chubby Shroom", (5, 83, "Chubby Shroom", true) },
        { "Cluster Shroom (Poisonous)", (0, 84, "Cluster Shroom (Poisonous)", false) },
        { "Torn Page (Body Heat)", (0, 85, "Torn Page (Body Heat)", false) },
        { "Torn Page (Sleepy)", (0, 86, "Torn Page (Sleepy)", false) },
        { "Torn Page (Awake)", (0, 87, "Torn Page (Awake)", false) },
        { "Cluster Shroom", (5, 88, "Cluster Shroom", true) },
        { "Bugle Shroom (Poisonous)", (0, 89, "Bugle Shroom (Poisonous)", false) },
        { "Remedy Fungus", (10, 90, "Remedy Fungus", true) },
        { "Berrynana Peel (Blue)", (0, 91, "Berrynana Peel (Blue)", false) },
        { "Berrynana Peel (Brown)", (0, 92, "Berrynana Peel (Brown)", false) },
        { "Bugle Shroom", (5, 93, "Bugle Shroom", true) },
        { "Berrynana Peel (Yellow)", (0, 94, "Berrynana Peel (Yellow)", false) },
        { "Tick", (0, 95, "Tick", false) },
        { "Torn Page (First Teams)", (0, 96, "Torn Page (First Teams)", false) },
        { "Button Shroom (Poisonous)", (0, 97, "Button Shroom (Poisonous)", false) },
        { "Parasol", (10, 98, "Parasol", true) },
        { "Flying Disc", (1, 99, "Flying Disc", true) },
        { "Rescue Claw", (25, 100, "Rescue Claw", true) },
        { "Aloe Vera", (5, 101, "Aloe Vera", true) },
        { "Button Shroom", (5, 102, "Button Shroom", true) },
        { "Gold Prickleberry", (0, 103, "Gold Prickleberry", false) },
        { "Sunscreen", (10, 104, "Sunscreen", true) },
        { "Balloon", (7, 105, "Balloon", true) },
        { "Dynamite", (5, 106, "Dynamite", true) },
        { "Scout Cannon", (10, 107, "Scout Cannon", true) },
        { "Red Prickleberry", (0, 108, "Red Prickleberry", false) },
        { "Torch", (0, 109, "Torch", false) },
        { "Napberry", (10, 110, "Napberry", true) },
        { "Scorpion", (0, 111, "Scorpion", false) },
        { "Strange Gem", (0, 112, "Strange Gem", false) },
        { "Turkey Egg", (0, 114, "Turkey Egg", false) },
        { "The Book of Bones", (0, 115, "The Book of Bones", false) },
        { "Climbing Chalk", (10, 116, "Climbing Chalk", true) },
        { "Cloud Fungus", (5, 117, "Cloud Fungus", true) },
        { "Fortified Milk", (10, 152, "Fortified Milk", true) },
        { "Hot Dog (Cattail)", (7, 153, "Hot Dog (Cattail)", true) },
        { "Hot Dog", (7, 154, "Hot Dog", true) },
        { "Mandrake", (10, 155, "Mandrake", true) },
        { "Mandrake (Hidden)", (0, 156, "Mandrake (Hidden)", false) },
        { "Scout Cookies (Vanilla)", (0, 157, "Scout Cookies (Vanilla)", false) },
        { "Blue Shroomberry", (7, 158, "Blue Shroomberry", true) },
        { "Green Shroomberry", (7, 159, "Green Shroomberry", true) },
        { "Purple Shroomberry", (7, 160, "Purple Shroomberry", true) },
        { "Red Shroomberry", (7, 161, "Red Shroomberry", true) },
        { "Yellow Shroomberry", (7, 162, "Yellow Shroomberry", true) },
        { "Skull", (0, 163, "Skull", false) },
        { "Parasol (Roots)", (0, 164, "Parasol (Roots)", false) },
        { "Snowball", (1, 165, "Snowball", true) },
        { "Fanny Pack", (20, 166, "Fanny Pack", true) },
        { "Jetpack", (40, 168, "Jetpack", true) },
        { "Rocketpack", (45, 169, "Rocketpack", true) },
        { "Scout's Initiative", (30, 170, "Scout's Initiative", false) },
        { "Candlestick", (5, 171, "Candlestick", true) },
        { "Frog", (0, 172, "Frog", false) },
        { "Ritual Dagger", (0, 173, "Ritual Dagger", false) },
        { "Glider", (35, 174, "Glider", true) },
        { "Warpsketball", (0, 175, "Warpsketball", false) },
        { "Auto-Parachute", (30, 176, "Auto-Parachute", true) },
        { "Raven Egg", (0, 177, "Raven Egg", false) },
        { "Small Egg", (0, 178, "Small Egg", false) },
        { "Scout's Ambition", (30, 179, "Scout's Ambition", false) },
        { "Scout's Generosity", (30, 180, "Scout's Generosity", false) },
        { "Warp Fungus", (10, 181, "Warp Fungus", true) },
        { "Scout's Tenacity", (30, 182, "Scout's Tenacity", false) },
        { "Scout's Honor", (0, 183, "Scout's Honor", false) },
        { "The Early Worm", (0, 184, "The Early Worm", false) },
        { "Frog Legs", (5, 185, "Frog Legs", false) },
        { "Torn Page (Poison)", (0, 186, "Torn Page (Poison)", false) },
        { "Torn Page (Zombies)", (0, 187, "Torn Page (Zombies)", false) },
        { "Torn Page (Burning Sun)", (0, 188, "Torn Page (Burning Sun)", false) },
        { "Torn Page (Magma)", (0, 189, "Torn Page (Magma)", false) },
        { "Torn Page (Gloom)", (0, 190, "Torn Page (Gloom)", false) },
        { "Scoutmaster's Soul", (0, 191, "Scoutmaster's Soul", false) },
        { "Anti-Zooka", (25, 192, "Anti-Zooka", true) }
    };

    // Coin gain configuration per biome
    private readonly Dictionary<string, Dictionary<string, (int min, int max)>> defaultLuggageRanges = new()
    {
        {
            "Shore", new Dictionary<string, (int min, int max)>
            {
                { "LuggageSmall", (0, 3) },
                { "LuggageBig", (3, 5) },
                { "LuggageEpic", (5, 5) }
            }
        },
        {
            "Tropics", new Dictionary<string, (int min, int max)>
            {
                { "LuggageSmall", (2, 5) },
                { "LuggageBig", (4, 7) },
                { "LuggageEpic", (7, 7) }
            }
        },
        {
            "Alpine", new Dictionary<string, (int min, int max)>
            {
                { "LuggageSmall", (5, 5) },
                { "LuggageBig", (5, 7) },
                { "LuggageEpic", (7, 10) }
            }
        },
        {
            "Mesa", new Dictionary<string, (int min, int max)>
            {
                { "LuggageSmall", (5, 5) },
                { "LuggageBig", (5, 7) },
                { "LuggageEpic", (7, 10) }
            }
        },
        {
            "Volcano", new Dictionary<string, (int min, int max)>
            {
                { "LuggageSmall", (5, 5) },
                { "LuggageBig", (5, 7) },
                { "LuggageEpic", (7, 10) }
            }
        },
        {
            "Kiln", new Dictionary<string, (int min, int max)>
            {
                { "LuggageSmall", (5, 5) },
                { "LuggageBig", (7, 7) },
                { "LuggageEpic", (10, 10) }
            }
        }
    };

    // Icon caching
    private readonly Dictionary<ushort, Texture2D?> _itemIconCache = new();

    // UI Cache fields
    private readonly Dictionary<string, bool> _cachedCanAfford = new(); // itemName -> affordable
    /// <summary>
    /// Handle kept so StopInputDetection can stop the poll. It is null when no poll is running.
    /// </summary>
    private Coroutine _inputDetectionCoroutine;
    /// <summary>
    /// Key state from the previous poll. A toggle fires only on a false-to-true change, so holding
    /// the combo flips the shop once and not every 0.1 s.
    /// </summary>
    private bool _lastShopKeyState;

    /// <summary>
    /// Assigned in SetupPhotonManager, which can run after Awake if the props plugin becomes ready
    /// later. PublishHostConfig checks for null because of this.
    /// </summary>
    private PhotonScopedManager _propsManager;

    // Item slot IDs that belong in the backpack slot entry, not pocket slots
    private static readonly HashSet<ushort> BackpackSlotItemIds = new() { 6, 166, 168, 169 };
    /// <summary>
    /// Same edge rule as _lastShopKeyState, applied to PageDown.
    /// </summary>
    private bool _lastDebugKeyState;
    /// <summary>
    /// Each switch from off to on adds 10 coins. Switching off removes none.
    /// </summary>
    private bool _debugMode;
    /// <summary>
    /// Null means no biome has been detected in the current scene yet. "Unknown" is cached too, so
    /// detection runs at most once per scene until OnSceneChanged clears it.
    /// </summary>
    private string? _cachedBiome;
    /// <summary>
    /// Static so the static Harmony postfix OnLuggageOpened can reach this instance's coins,
    /// configs and flags. Awake assigns it.
    /// </summary>
    internal static Plugin Instance { get; private set; } = null!;
    internal static ManualLogSource Log { get; private set; } = null!;

    [SuppressMessage("ReSharper", "Unity.IncorrectMonoBehaviourInstantiation")]
    public Plugin()
    {
    }

    /// <summary>
    /// Stops any running poll first, so repeated calls never leave two loops toggling the shop.
    /// </summary>
    private void StartInputDetection()
    {
        StopInputDetection();
        _inputDetectionCoroutine = StartCoroutine(InputDetectionCoroutine());
    }

    private void StopInputDetection()
    {
        if (_inputDetectionCoroutine == null) return;
        StopCoroutine(_inputDetectionCoroutine);
        _inputDetectionCoroutine = null;
    }

    /// <summary>
    /// Loops for the plugin's lifetime and samples held-key state every 0.1 s. While
    /// allowSummitShop is false it still waits each cycle but ignores all keys.
    /// </summary>
    private IEnumerator InputDetectionCoroutine()
    {
        while (true)
        {
            if (allowSummitShop)
            {
                // Toggle shop with configured combo
                var shopKeyPressed = useModifierKey.Value
                    ? Input.GetKey(modifierKey.Value) && Input.GetKey(openSummitSupplyShop.Value)
                    : Input.GetKey(openSummitSupplyShop.Value);
                // The shop toggles only on the poll where the combo turns from released to held.
                if (shopKeyPressed && !_lastShopKeyState)
                {
                    // OnGUI reads showShop each frame. Opening the shop there also frees the
                    // cursor.
                    showShop = !showShop;
                    _cursorStateSet = true; // Lets OnGUI lock the cursor again once the shop closes
                }
                // Stored even when unchanged, so the next poll compares against this sample.
                _lastShopKeyState = shopKeyPressed;

                // Debug key: PageDown toggles debug mode, enabling it adds 10 coins
                var debugKeyPressed = Input.GetKey(KeyCode.PageDown);
                // Uses the same edge detection, so holding PageDown does not repeat the toggle or
                // the coin grant.
                if (debugKeyPressed && !_lastDebugKeyState)
                {
                    _debugMode = !_debugMode;
                    if (_debugMode)
                    {
                        // For example, 5 coins become 15. The cache is invalidated next, so the
                        // buy buttons re-evaluate affordability.
                        playerCoins += 10;
                        InvalidateUICache();
                        Log.LogInfo($"Debug mode enabled, added 10 coins. Total: {playerCoins}");
                    }
                    else
                    {
                        Log.LogInfo("Debug mode disabled.");
                    }
                }
                _lastDebugKeyState = debugKeyPressed;
            }

            // Wait used between polls. A press shorter than a poll interval can fall between
            // samples.
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// The postfix runs after GlobalEvents.TriggerLuggageOpened returns. A failure is only logged,
    /// so the plugin still loads and the shop works, with no coin income.
    /// </summary>
    private void TryPatchLuggage()
    {
        try
        {
            _harmony.Patch(
                AccessTools.Method(typeof(GlobalEvents), nameof(GlobalEvents.TriggerLuggageOpened)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(OnLuggageOpened)));
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to patch luggage: {ex.Message}");
        }
    }

    /// <summary>
    /// Harmony supplies these arguments by parameter name, so the names must stay as the patched
    /// method's. Worked example: with Tropics_LuggageBig at min 4 and max 7, Random.Range(4, 8)
    /// returns 4 to 7, because the int overload excludes its upper bound.
    /// </summary>
    public static void OnLuggageOpened(Luggage luggage, Character character)
    {
        if (Instance == null || !Instance.allowSummitShop) return;
        
        // Resolves the config key from the pool and object name. A null or empty key means this
        // luggage gives no coins.
        var luggageKey = GetLuggageConfigKey(luggage.spawnPool, luggage.gameObject.name);
        
        // A key missing from either dictionary, such as "Unknown_LuggageEpic", skips the award
        // entirely.
        if (!string.IsNullOrEmpty(luggageKey) && Instance.luggageMinConfigs.TryGetValue(luggageKey, out var min) && 
            Instance.luggageMaxConfigs.TryGetValue(luggageKey, out var max))
        {
            // The +1 makes the configured max reachable. For example, min 5 and max 5 always gives
            // 5.
            var randomCoins = UnityEngine.Random.Range(min.Value, max.Value + 1);
            Instance.playerCoins += randomCoins;
            // The cache is invalidated even when 0 coins are rolled, for example from
            // Shore_LuggageSmall with range 0 to 3.
            Instance.InvalidateUICache(); // Coins changed
            // A roll of 0 shows no popup and plays no sound.
            if (randomCoins > 0)
            {
                Instance.ShowCoinNotification(randomCoins);
                Instance.PlayCoinSound();
            }
        }
    }

    /// <summary>
    /// Picks one of three branches. Special pools map to their own enum name, one pool value or the
    /// object name "LuggageClimber" maps to the epic entry of the current biome, and SpawnPool.None
    /// uses the biome plus the GameObject name.
    /// </summary>
    private static string? GetLuggageConfigKey(SpawnPool luggageType, string gameObjectName)
    {
        // Special luggage types have their own config entry named after the spawn pool
        var isSpecialType = luggageType is SpawnPool.LuggageAncient or SpawnPool.LuggageCursed or SpawnPool.RespawnCoffin;
        if (isSpecialType)
        {
            // The enum name, for example "LuggageCursed", matches the keys created in
            // CreateLuggageConfigs.
            return luggageType.ToString();
        }
        
        // Check if it's the Epic Luggage (luggageType = 16384 or GameObject name = "LuggageClimber")
        if (luggageType == (SpawnPool)16384 || gameObjectName == "LuggageClimber")
        {
            // Epic Luggage: Try to determine biome and use specific config
            var biome = Instance.DetectCurrentBiomeOnDemand();
            // The biome string comes from an enum ToString, for example "Alpine_LuggageEpic".
            // "Unknown" produces a key that has no config entry, so no coins are given.
            return biome + "_LuggageEpic";
        }
        
        // Check if it's epic luggage (None = 0, which is often used for Epic Luggage)
        if (luggageType == SpawnPool.None)
        {
            var biome = Instance.DetectCurrentBiomeOnDemand();
            // Any other object name is used as is. For example, "LuggageBig" in Mesa gives
            // "Mesa_LuggageBig", and a name that matches no configured type gives a key with no
            // entry.
            var luggageTypeName = gameObjectName == "LuggageClimber" ? "LuggageEpic" : gameObjectName;
            return biome + "_" + luggageTypeName;
        }
        
        // Luggage from any other spawn pool awards nothing.
        return null;
    }

    /// <summary>
    /// Tries the progress handler first, then any Biome component in the scene, and returns
    /// "Unknown" if both fail. Any exception also gives "Unknown". Each result is cached until the
    /// next scene change.
    /// </summary>
    private string DetectCurrentBiomeOnDemand()
    {
        if (!string.IsNullOrEmpty(_cachedBiome)) return _cachedBiome;
        try
        {
            /* ── 1) Preferred: ask the handler for the highest point already reached ── */
            var handler = Singleton<MountainProgressHandler>.Instance;
            // Walks from the last progress point backwards, so the first Reached entry found is
            // the furthest one reached.
            if (handler?.progressPoints != null)
                for (var i = handler.progressPoints.Length - 1; i >= 0; i--)
                    if (handler.progressPoints[i].Reached)
                    {
                        _cachedBiome = handler.progressPoints[i].biome.ToString();
                        return _cachedBiome;
                    }

            /* ── 2) Fallback: grab the Biome component in the SEGMENT* root (if any) ── */
            var segmentBiomes = FindObjectsByType<Biome>(FindObjectsSortMode.None);
            // Falls back when no point is reached yet or the handler is absent.
            if (segmentBiomes is { Length: > 0 })
            {
                // FindObjectsSortMode.None gives no defined order, so with several Biome
                // components the chosen one is whichever comes first.
                _cachedBiome = segmentBiomes[0].biomeType.ToString();
                return _cachedBiome;
            }

            /* ── 3) Unknown ── */
            _cachedBiome = "Unknown";
            // Cached as well, so later luggage in this scene also gets "Unknown" without searching
            // again.
            return _cachedBiome;
        }
        catch
        {
            _cachedBiome = "Unknown"; // Set to Unknown if all else fails
            return _cachedBiome;
        }
    }

    /// <summary>
    /// Runs once from Awake. The canvas and font are set up only after the audio load finishes or
    /// gives up, which can take several seconds when retries happen.
    /// </summary>
    private IEnumerator InitializeAudioAndUI()
    {
        // Wait a bit for Unity to fully initialize
        yield return new WaitForSeconds(1.0f);
        
        // Load audio with retry mechanism
        yield return LoadCoinSoundWithRetry();
        
        // Setup UI components
        SetupNotificationCanvas();
        FindGameFont();
    }

    /// <summary>
    /// Makes up to 3 load attempts and waits 2 s after each one that fails, including the third. It
    /// does nothing if audio is already loaded, which lets OnSceneChanged call it freely.
    /// </summary>
    private IEnumerator LoadCoinSoundWithRetry()
    {
        var maxRetries = 3;
        var attempt = 0;
        
        // IsAudioSystemReady needs both the AudioSource and the clip, so a partial load counts as
        // a failure.
        while (attempt < maxRetries && !IsAudioSystemReady())
        {
            attempt++;
            yield return LoadCoinSound();
            
            if (!IsAudioSystemReady())
            {
                Log.LogWarning($"Audio loading attempt {attempt} failed, retrying...");
                yield return new WaitForSeconds(2.0f); // Wait between attempts
            }
        }
        
        if (!IsAudioSystemReady())
        {
            Log.LogError("Failed to load audio after all attempts.");
            // Continue without audio - the shop will still work
        }
        else
        {
            Log.LogInfo("Audio system ready!");
        }
    }

    /// <summary>
    /// Loads the first audio file found anywhere under the plugin folder through UnityWebRequest.
    /// It then builds one persistent 2D AudioSource for it. Missing files, failed requests and a
    /// null clip each end the coroutine early, with audio left unset.
    /// </summary>
    private IEnumerator LoadCoinSound()
    {
        var pluginDir = Path.GetDirectoryName(Info.Location);
        Log.LogInfo($"Looking for audio files in: {pluginDir}");

        // Recursively find any .wav or .ogg file in pluginDir
        var audioFiles = Directory.GetFiles(pluginDir, "*.ogg", SearchOption.AllDirectories).Concat(Directory.GetFiles(pluginDir, "*.wav", SearchOption.AllDirectories)).ToArray();
        if (audioFiles.Length == 0)
        {
            Log.LogWarning($"No .wav or .ogg files found in {pluginDir}. Audio will be disabled - shop will work without sound.");
            yield break; // Continue without audio instead of failing
        }

        // The .ogg results come before the .wav results, so an ogg file is picked whenever one
        // exists.
        var audioPath = audioFiles[0];
        Log.LogInfo($"Loading audio from {audioPath}");
        var url = "file://" + Path.GetFullPath(audioPath).Replace("\\", "/");
        // Anything not ending in ".ogg" is decoded as WAV.
        var audioType = audioPath.EndsWith(".ogg") ? AudioType.OGGVORBIS : AudioType.WAV;

        // The using declaration disposes the request when the coroutine ends, after the clip has
        // been taken out of it.
        using var request = UnityWebRequestMultimedia.GetAudioClip(url, audioType);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Log.LogError($"Failed to load audio: {request.error}");
            yield break; // Continue without audio
        }

        // GetContent produces the clip from the finished download.
        coinSoundClip = DownloadHandlerAudioClip.GetContent(request);
        if (coinSoundClip == null)
        {
            Log.LogError("Failed to create audio clip.");
            yield break; // Continue without audio
        }

        // Create one persistent AudioSource on a hidden GameObject with proper settings. A load
        // started by a scene change can finish after another one, so an earlier host is destroyed.
        if (audioHost != null) Destroy(audioHost);
        audioHost = new GameObject("SummitSupplyShopAudioHost");
        audioSource = audioHost.AddComponent<AudioSource>();
        audioSource.clip = coinSoundClip;
        audioSource.loop = false;
        audioSource.playOnAwake = false;
        // Make the audio 2D instead of 3D - no position attenuation
        audioSource.spatialBlend = 0f; // 0 = 2D, 1 = 3D
        // With spatialBlend at 0, distance and Doppler settings do not affect loudness, so the
        // sound plays at the same level wherever the player is.
        audioSource.dopplerLevel = 0f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = 1f;
        audioSource.maxDistance = 500f;
        // Critical: Override AudioListener.pause and other audio settings
        audioSource.ignoreListenerPause = true; // Critical: Ignore pause state
        audioSource.bypassEffects = false;
        audioSource.bypassListenerEffects = false;
        audioSource.bypassReverbZones = true; // Keep audio dry
        // Force output to the game's audio group if found
        var group = TryGetGameMixerGroup();
        if (group != null) audioSource.outputAudioMixerGroup = group;
        // Keeps the source alive across scene loads, so later luggage and purchases can still play
        // the sound.
        DontDestroyOnLoad(audioHost);

        Log.LogInfo("Coin sound loaded successfully.");
    }

    /// <summary>
    /// Uses an unordered scene search, so with several candidates the group chosen is not fixed. It
    /// returns null when no active source has a group.
    /// </summary>
    private static AudioMixerGroup? TryGetGameMixerGroup()
    {
        var src = FindObjectsByType<AudioSource>(FindObjectsSortMode.None).FirstOrDefault(a => a != null && a.isActiveAndEnabled && a.outputAudioMixerGroup != null);
        return src != null ? src.outputAudioMixerGroup : null;
    }

    /// <summary>
    /// Creates the overlay canvas only once, on the first call. Later calls return at once.
    /// </summary>
    private void SetupNotificationCanvas()
    {
        if (notificationCanvas != null)
            return;

        notificationCanvas = new GameObject("SummitSupplyShopNotificationCanvas");
        var canvas = notificationCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sort order draws the notifications over the game's own screen-space canvases.
        canvas.sortingOrder = 999; // On top of other UI

        // Add CanvasScaler for proper UI scaling
        notificationCanvas.AddComponent<CanvasScaler>();
        notificationCanvas.AddComponent<GraphicRaycaster>();

        // Survives scene changes, so notifications keep a parent in every scene.
        DontDestroyOnLoad(notificationCanvas);

        /* currentNotificationObj is created on-demand in ShowCoinNotification */
    }

    /// <summary>
    /// Reuses the cached font when present. Otherwise it searches all loaded TMP font assets by
    /// family name. If none matches, gameFont stays null and TextMeshPro's default font is used.
    /// </summary>
    private void FindGameFont()
    {
        // Check if we have a cached font
        if (_cachedGameFont != null)
        {
            gameFont = _cachedGameFont;
            return;
        }
        
        try
        {
            // FindObjectsOfTypeAll also returns assets that are loaded but not used in the scene,
            // so the font can be found before any game UI displays it.
            _cachedGameFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f.faceInfo.familyName == "Daruma Drop One");
            gameFont = _cachedGameFont;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Error finding game font: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows only one popup at a time. A new gain destroys the current popup, so rapid gains show
    /// only the latest amount.
    /// </summary>
    private void ShowCoinNotification(int coinsGained)
    {
        if (!showCoinNotifications.Value)
            return;

        // Cancel any existing notification
        if (currentNotificationObj != null)
            Destroy(currentNotificationObj);

        // Create new notification object
        currentNotificationObj = new GameObject("CoinNotification");
        // Parenting to the overlay canvas makes the text render as screen-space UI.
        currentNotificationObj.transform.SetParent(notificationCanvas.transform);

        // Add TextMeshProUGUI component
        var tmp = currentNotificationObj.AddComponent<TextMeshProUGUI>();
        SetupCoinNotificationText(tmp, $"+{coinsGained} COINS");

        // Set up RectTransform for centered display above center
        var rectTransform = tmp.GetComponent<RectTransform>();
        // With anchors and pivot all at the centre, the 800×200 box is centred horizontally and
        // sits 200 px above the middle of the screen.
        rectTransform.sizeDelta = new(800, 200);
        rectTransform.anchoredPosition = new(0, 200); // Position above center
        rectTransform.anchorMin = new(.5f, .5f);
        rectTransform.anchorMax = new(.5f, .5f);
        rectTransform.pivot = new(.5f, .5f);
        // Remove the notification after 3 seconds
        Destroy(currentNotificationObj, 3f);
    }

    /// <summary>
    /// Applies the configured size and colour each time a popup is made, so config edits take
    /// effect on the next notification.
    /// </summary>
    private void SetupCoinNotificationText(TextMeshProUGUI tmp, string message)
    {
        tmp.text = message;
        tmp.fontSize = coinNotificationSize.Value;
        tmp.alignment = TextAlignmentOptions.Center;
        // An unparsable colour string falls back to yellow in ParseHexColor.
        tmp.color = ParseHexColor(coinNotificationColor.Value); // Use configured color
        tmp.raycastTarget = false;
        tmp.textWrappingMode = TextWrappingModes.Normal;
        tmp.fontStyle = FontStyles.Bold; // Always bold

        if (gameFont != null)
            tmp.font = gameFont;
    }

    /// <summary>
    /// Example: "#FFD700" loses its '#', then FF, D7 and 00 give r 255, g 215 and b 0, which is
    /// Color(1, 0.843, 0, 1). A string shorter than six hex digits makes Substring throw, and the
    /// catch returns yellow.
    /// </summary>
    private Color ParseHexColor(string hexColor)
    {
        // Parse hex color like #FFD700 to Unity Color
        try
        {
            // Remove # if present
            var hex = hexColor.TrimStart('#');
            var r = Convert.ToInt32(hex.Substring(0, 2), 16);
            var g = Convert.ToInt32(hex.Substring(2, 2), 16);
            var b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // Characters after the sixth are ignored, so alpha is always 1. For example,
            // "#FFD70080" is drawn fully opaque.
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }
        catch
        {
            Log.LogWarning($"Failed to parse hex color '{hexColor}', using yellow as fallback.");
            return Color.yellow;
        }
    }

    /// <summary>
    /// The guard used before every playback and after each load attempt.
    /// </summary>
    private bool IsAudioSystemReady()
    {
        return audioSource != null && coinSoundClip != null;
    }

    private void PlayCoinSound()
    {
        if (!IsAudioSystemReady())
            return;

        // Maps the 0–100 config value to AudioSource volume. For example, 50 gives 0.5, and 150 is
        // clamped to 100, giving 1.0.
        audioSource.volume = Mathf.Clamp(coinSoundVolume.Value, 0f, 100f) / 100f;
        audioSource.Play();
    }

    /// <summary>
    /// The order matters. Config must be bound before BuildShopItems reads the enable and price
    /// entries, and before the luggage postfix can read the min and max entries.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Initialize Harmony
        _harmony = new(Id);

        // Also loads custom items into allItems, after the per-item config entries are created.
        BindConfig();

        // Try to patch luggage
        TryPatchLuggage();

        // Builds the shop from local config. A client's list is rebuilt later if the host's
        // settings arrive.
        BuildShopItems();

        // Initialise audio/UI when the scene is ready
        StartCoroutine(InitializeAudioAndUI());

        // Setup Photon
        InitializePhotonManager();
        // The poll starts now but has no effect until CheckHostStatus or the shopConfig callback
        // sets allowSummitShop.
        StartInputDetection();
        // Checks host status every 2 s as a backup to the Photon callbacks.
        StartCoroutine(HostStatusWatchdog());
        // Registers this object so Photon calls the room, connection and matchmaking interface
        // methods below.
        PhotonNetwork.AddCallbackTarget(this);

        // Reset state and reload audio when the active scene changes
        SceneManager.activeSceneChanged += OnSceneChanged;

        Log.LogInfo($"Plugin {Name} is loaded! Press Alt+B to open the shop.");
    }

    /// <summary>
    /// Reverses the Awake registrations, so no patch, scene event or Photon callback reaches a
    /// destroyed plugin.
    /// </summary>
    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
        SceneManager.activeSceneChanged -= OnSceneChanged;
        PhotonNetwork.RemoveCallbackTarget(this);
        StopInputDetection();
    }

    /// <summary>
    /// Runs on every active-scene change. It may reset coins, always drops the cached biome, and
    /// retries the audio load if no clip is ready yet.
    /// </summary>
    private void OnSceneChanged(Scene oldScene, Scene newScene)
    {
        // Coins reset only when entering the scene named "Airport" with persistence off. With
        // persistence on, coins carry across runs.
        if (!persistCoinsBetweenRuns.Value && newScene.name == "Airport")
        {
            playerCoins = 0;
            InvalidateUICache();
            Log.LogInfo("Coins reset to 0 at airport.");
        }
        // Clear cached biome on scene change
        _cachedBiome = null;
        // Only reloads when audio is missing, so a working source is not rebuilt on every scene
        // change.
        if (!IsAudioSystemReady())
        {
            StartCoroutine(LoadCoinSoundWithRetry());
        }
    }

    // ---------------- CONFIG -----------------

    private void BindConfig()
    {
        // Each Bind creates or reads a section and key in the plugin's config file. The default is
        // used only when the key is not in the file yet.
        openSummitSupplyShop = Config.Bind("Keybinds",
            "OpenSummitSupplyShop",
            KeyCode.B,
            "Key to open the summit supply shop");

        useModifierKey = Config.Bind("Keybinds",
            "UseModifierKey",
            true,
            "Whether to require a modifier key (Alt) to open shop");

        modifierKey = Config.Bind("Keybinds",
            "ModifierKey",
            KeyCode.LeftAlt,
            "Modifier key to hold while pressing the shop key");

        // Parsed once by LoadCustomItems during startup, so edits need a restart.
        customItems = Config.Bind("General",
            "CustomItems",
            "",
            "Custom items in CSV format: itemName,price,itemID");

        coinSoundVolume = Config.Bind("Audio",
            "CoinSoundVolume",
            100f,
            "Volume level for coin sound (0 to 100)");

        showCoinNotifications = Config.Bind("UI",
            "ShowCoinNotifications",
            true,
            "Show coin notification popups");

        coinNotificationSize = Config.Bind("UI",
            "CoinNotificationSize",
            60,
            "Size of coin notification text");

        coinNotificationColor = Config.Bind("UI",
            "CoinNotificationColor",
            "#FFD700",
            "Color of coin notification text (hex format, e.g. #FFD700)");

        persistCoinsBetweenRuns = Config.Bind("General",
            "PersistCoinsBetweenRuns",
            false,
            "Keep coins between runs (false = reset to 0 at airport)");

        // Create individual item configs
        CreateItemConfigs();

        // Create luggage configs
        CreateLuggageConfigs();

        // Load custom items
        LoadCustomItems();
    }

    /// <summary>
    /// Creates an Enable and a Price entry for every built-in item. It runs before LoadCustomItems,
    /// so custom-only items get no entries and keep the enabled flag and price from their CSV line.
    /// </summary>
    private void CreateItemConfigs()
    {
        foreach (var (itemName, defaults) in allItems)
        {
            // Sanitize the config key so BepInEx doesn't treat "'" as a delimiter that is no longer allowed
            var sanitizedKey = SanitizeConfigKey(itemName);

            // Item enable/disable config
            itemEnableConfigs[itemName] = Config.Bind("Items",
                $"{sanitizedKey}_Enable",
                defaults.enabled,
                $"Enable/disable {itemName} in shop");

            // Item price config
            itemPriceConfigs[itemName] = Config.Bind("Items",
                $"{sanitizedKey}_Price",
                defaults.price,
                $"Price for {itemName} in coins");
        }
    }

    // Replaces unsupported characters (apostrophes, etc.) in config keys
    private static string SanitizeConfigKey(string key)
    {
        // Removes apostrophes only. For example, "Pandora's Lunchbox" gets the file key "Pandoras
        // Lunchbox_Enable", while the dictionary still uses the original name.
        return key.Replace("'", "");
    }

    /// <summary>
    /// The three special pools share defaults of 15 to 20 coins. After them comes one min and max
    /// pair for each biome and luggage type combination.
    /// </summary>
    private void CreateLuggageConfigs()
    {
        luggageMinConfigs["LuggageAncient"] = Config.Bind("Luggage",
            "LuggageAncient_Min",
            15,
            "Minimum coins from LuggageAncient");

        luggageMaxConfigs["LuggageAncient"] = Config.Bind("Luggage",
            "LuggageAncient_Max",
            20,
            "Maximum coins from LuggageAncient");

        luggageMinConfigs["LuggageCursed"] = Config.Bind("Luggage",
            "LuggageCursed_Min",
            15,
            "Minimum coins from LuggageCursed");

        luggageMaxConfigs["LuggageCursed"] = Config.Bind("Luggage",
            "LuggageCursed_Max",
            20,
            "Maximum coins from LuggageCursed");

        luggageMinConfigs["RespawnCoffin"] = Config.Bind("Luggage",
            "RespawnCoffin_Min",
            15,
            "Minimum coins from RespawnCoffin");

        luggageMaxConfigs["RespawnCoffin"] = Config.Bind("Luggage",
            "RespawnCoffin_Max",
            20,
            "Maximum coins from RespawnCoffin");

        // These names must match the biome enum names returned by DetectCurrentBiomeOnDemand, or
        // lookups in OnLuggageOpened find nothing.
        var biomes = new[] { "Shore", "Tropics", "Alpine", "Mesa", "Volcano", "Kiln" };
        var luggageTypes = new[] { "LuggageSmall", "LuggageBig", "LuggageEpic" };

        foreach (var biome in biomes)
        foreach (var luggageType in luggageTypes)
        {
            var key = biome + "_" + luggageType;
            // Every biome listed here needs all three luggage types in defaultLuggageRanges,
            // otherwise the indexer throws KeyNotFoundException during BindConfig.
            var (defaultMin, defaultMax) = defaultLuggageRanges[biome][luggageType];

            luggageMinConfigs[key] = Config.Bind("Luggage",
                $"{key}_Min",
                defaultMin,
                $"Minimum coins from {luggageType} in {biome}");

            luggageMaxConfigs[key] = Config.Bind("Luggage",
                $"{key}_Max",
                defaultMax,
                $"Maximum coins from {luggageType} in {biome}");
        }
    }

    /// <summary>
    /// Reads the flat CSV as repeating name,price,itemID triples. Any exception is logged and the
    /// custom items loaded so far are kept.
    /// </summary>
    private void LoadCustomItems()
    {
        try
        {
            var customItemsString = customItems.Value;
            if (string.IsNullOrEmpty(customItemsString))
                return;

            var parts = customItemsString.Split(',');
            // The part count must be a multiple of 3. For example, "Rope,12" gives 2 parts and is
            // rejected as a whole.
            if (parts.Length % 3 != 0)
            {
                Log.LogWarning("Custom items CSV format invalid.");
                return;
            }

            var customCount = 0;
            for (var i = 0; i < parts.Length; i += 3)
            {
                var name = parts[i].Trim();
                // A triple whose price or ID fails to parse is skipped. For example,
                // "Rope,12,65,Foo,x,3" adds only Rope. A name that matches a built-in item
                // replaces its tuple, but that item's existing config entries still win in
                // BuildShopItems.
                if (int.TryParse(parts[i + 1].Trim(), out var price) && ushort.TryParse(parts[i + 2].Trim(), out var itemID))
                {
                    // Add to allItems dictionary
                    allItems[name] = (price, itemID, name, true);
                    // Counts only the triples that were accepted.
                    customCount++;
                }
            }

            if (customCount > 0) Log.LogInfo($"Loaded {customCount} custom items.");
        }
        catch (Exception ex)
        {
            Log.LogError($"Error loading custom items: {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuilds the offered list from allItems. A config entry overrides the tuple's enabled flag
    /// and price, and an item without an entry uses the tuple values. For example, Beehive is
    /// skipped unless Beehive_Enable is set to true.
    /// </summary>
    private void BuildShopItems()
    {
        shopItems.Clear();

        foreach (var (itemName, defaults) in allItems)
        {
            // Check if item is enabled
            var isEnabled = itemEnableConfigs.TryGetValue(itemName, out var enableConfig) ? enableConfig.Value : defaults.enabled;

            if (!isEnabled)
                continue;

            // Get current price
            var currentPrice = itemPriceConfigs.TryGetValue(itemName, out var priceConfig) ? priceConfig.Value : defaults.price;

            // OnGUI draws the grid in this dictionary's enumeration order. The prefab name stored
            // here is not used for spawning, which looks the name up by itemID.
            shopItems[itemName] = (currentPrice, defaults.itemID, defaults.prefabName);
        }

        // The item count feeds the grid size and rows, so the cached layout must be recomputed.
        InvalidateUICache(); // Item count changed
    }

    /// <summary>
    /// Checks that the shop is allowed and the coins cover the price, takes the coins, then
    /// delivers the item and plays the sound. The comparison is inclusive: 10 coins buy a 10-coin
    /// item and leave 0.
    /// </summary>
    private void BuyItem(string itemName, int price, ushort itemId)
    {
        if (!allowSummitShop)
        {
            return;
        }
        
        if (playerCoins < price) return;

        playerCoins -= price;
        InvalidateUICache(); // Coins changed
        SpawnItemForPlayer(itemId);
        PlayCoinSound();
    }

    /// <summary>
    /// Delivers a bought item to the local character. It tries the inventory first and spawns the
    /// item in hand if that fails.
    /// </summary>
    private void SpawnItemForPlayer(ushort itemId)
    {
        try
        {
            var character = Character.localCharacter;
            if (character == null)
            {
                Log.LogWarning("Local character is null, cannot spawn item.");
                return;
            }

            // Look up the item's prefab name dynamically from ItemDatabase.
            // This handles mods that register new itemIDs via ItemDatabase.AddItemsFromBundle().
            var itemPrefabName = GetPrefabNameFromItemId(itemId);
            // An ID missing from ItemDatabase ends the purchase here, with no item delivered.
            if (string.IsNullOrEmpty(itemPrefabName))
            {
                Log.LogError($"Could not find prefab name for itemID {itemId}.");
                return;
            }

            // Try to give item directly to inventory
            if (TryGiveItemToInventory(character, itemId, itemPrefabName))
            {
                Log.LogInfo($"Item {itemPrefabName} (ID: {itemId}) added to inventory/backpack.");
            }
            else
            {
                // Fallback to spawning in hand if inventory is full
                character.refs.items.SpawnItemInHand(itemPrefabName);
                // Reached whenever TryGiveItemToInventory returns false, which includes every
                // backpack-slot item, not only a full inventory.
                Log.LogInfo($"Item {itemPrefabName} (ID: {itemId}) spawned above head (inventory full).");
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to spawn item: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true only when the item landed in a pocket slot (0–2) or a free backpack slot. False
    /// sends the caller to SpawnItemInHand, and exceptions are logged and also return false.
    /// </summary>
    private bool TryGiveItemToInventory(Character character, ushort itemId, string itemPrefabName)
    {
        try
        {
            var player = character.player;
            // Without a Player object there is no inventory to add to.
            if (player == null) return false;

            // Heavy backpack-slot items (Backpack, Fanny Pack, Jetpack, Rocketpack) still go to backpack.
            if (BackpackSlotItemIds.Contains(itemId))
                return false;

            // All other items go to pocket first, then spill to backpack if pockets are full.
            // Pocket items are 1-slot items and do NOT require the player to own a backpack.
            // Only count it as a success when the item landed in one of the pocket slots (0-2).
            if (HasPocketSpace(player) && player.AddItem(itemId, null, out var addedSlot) && addedSlot != null && addedSlot.itemSlotID <= 2)
                return true;

            // Try backpack (only reachable if player owns a backpack)
            if (TryGetBackpackFreeSlot(player, out var backpackData, out var freeSlotIndex))
            {
                // The backpack path needs the Item asset itself, not only its name.
                if (!ItemDatabase.TryGetItem(itemId, out var itemFromDatabase))
                    return false;

                // A fresh instance-data record with a new GUID is registered before the item is
                // placed, so the backpack entry refers to a known instance.
                var newInstanceData = new ItemInstanceData(Guid.NewGuid());
                ItemInstanceDataHandler.AddInstanceData(newInstanceData);
                // Writes directly into the chosen slot index found by TryGetBackpackFreeSlot.
                backpackData.AddItem(itemFromDatabase, newInstanceData, freeSlotIndex);

                // Send an explicit inventory-sync RPC to the other clients so their copy
                // of this player's inventory and backpack data is updated.
                SyncInventory(player);

                // The slot index is the zero-based position in the backpack's slot array.
                Log.LogInfo($"Item {itemPrefabName} added to backpack slot {freeSlotIndex}.");
                return true;
            }

            // Pockets full and no free backpack slot, or no backpack at all.
            return false;
        }
        catch (Exception ex)
        {
            Log.LogError($"Error trying to give item to inventory: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends this player's pocket slots, backpack slot and temp slot as serialized
    /// InventorySyncData to every other client, so their copies match the local change.
    /// </summary>
    private static void SyncInventory(Player player)
    {
        var syncData = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot);
        // The RPC is addressed by method name, so the string must match the game's RPC method
        // exactly.
        player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, IBinarySerializable.ToManagedArray(syncData), false);
    }

    /// <summary>
    /// Looks up an item's prefab name by its itemID using ItemDatabase.
    /// This allows the mod to work with items added by other plugins (e.g. via modded escapepack)
    /// without needing a hardcoded table of vanilla item IDs.
    /// </summary>
    private string GetPrefabNameFromItemId(ushort itemId)
    {
        try
        {
            // Uses the Item object's name as the prefab name passed to SpawnItemInHand.
            if (ItemDatabase.TryGetItem(itemId, out var item))
                return item.name;
            // Fallback: iterate all loaded items in case TryGetItem fails for game-pack items
            foreach (var candidate in SingletonAsset<ItemDatabase>.Instance.Objects)
            {
                // Linear scan over every loaded item. It runs only when TryGetItem misses.
                if (candidate.itemID == itemId)
                    return candidate.name;
            }
            Log.LogWarning($"Item with ID {itemId} not found in database.");
            // Null here and on exceptions. The caller checks for null or empty and cancels the
            // spawn.
            return null;
        }
        catch (Exception ex)
        {
            Log.LogError($"Error looking up item by ID {itemId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True if any pocket slot is empty. An empty slot array returns false.
    /// </summary>
    private static bool HasPocketSpace(Player player)
    {
        foreach (var slot in player.itemSlots)
            if (slot.IsEmpty())
                return true;
        return false;
    }

    /// <summary>
    /// Finds the first empty slot in the player's backpack data. On failure data stays null and
    /// freeIndex stays byte.MaxValue, so callers must check the return value before using either.
    /// </summary>
    private static bool TryGetBackpackFreeSlot(Player player, out BackpackData data, out byte freeIndex)
    {
        data       = null;
        freeIndex  = byte.MaxValue;

        // No backpack worn, or one without a data container, means no backpack space.
        if (player.backpackSlot == null ||
            player.backpackSlot.backpackType == BackpackSlot.BackpackType.None ||
            player.backpackSlot.data == null)
            return false;

        // Ensure the BackpackData entry exists.  The host creates the entry when it processes
        // ClientMadeRequest; clients should normally have it already.  If it is somehow missing,
        // only the host can register it (via RegisterNewEntry → the setter fires AddItemToGamestate).
        if (!player.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, ref data) || data == null)
        {
            // Only the master client registers the missing entry, then reads it back. Non-host
            // clients give up when the entry is absent.
            if (PhotonNetwork.IsMasterClient)
            {
                player.backpackSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
                player.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, ref data);
            }
            // Still null after the host's attempt, or on a client, so the item will go to the hand
            // instead.
            if (data == null)
                return false;
        }

        // Search data array directly — do NOT use item.AddItemToBackpack() as it silently
        // discards the result for slots 1+, leaving data.hasData = false and the item lost.
        for (byte i = 0; i < data.itemSlots.Length; i++)
        {
            // The first empty slot wins. For example, with slot 0 filled and slot 1 empty,
            // freeIndex becomes 1.
            if (data.itemSlots[i].IsEmpty())
            {
                freeIndex = i;
                return true;
            }
        }
        // Every backpack slot is occupied.
        return false;
    }

    /// <summary>
    /// Sets up now if the props plugin is ready. Otherwise it subscribes so setup runs once that
    /// plugin raises OnReady.
    /// </summary>
    private void InitializePhotonManager()
    {
        if (PhotonCustomPropsUtilsPlugin.IsReady)
        {
            SetupPhotonManager();
        }
        else
        {
            PhotonCustomPropsUtilsPlugin.OnReady += SetupPhotonManager;
        }
    }

    /// <summary>
    /// Gets the manager for this plugin's Id, re-checks host status on each room join, and listens
    /// for changes to the host's shopConfig room property.
    /// </summary>
    private void SetupPhotonManager()
    {
        _propsManager = PhotonCustomPropsUtilsPlugin.GetManager(Id);

        // Register callbacks for room events
        _propsManager.RegisterOnJoinedRoom(_ => CheckHostStatus());

        // Fires when the room property changes, delivering the Base64 text that PackConfigData
        // produced on the host.
        _propsManager.RegisterRoomProperty<string>("shopConfig", RoomEventType.Changed, (configData) =>
        {
            // The host skips its own publication, because its config entries already hold those
            // values. Empty data is ignored.
            if (!IsHost && !string.IsNullOrEmpty(configData))
            {
                UnpackConfigData(configData);
                // For non-hosts, receiving the host's settings is what enables the shop. The
                // rebuild then applies the new enables and prices.
                allowSummitShop = true;
                BuildShopItems();
            }
        });
    }

    /// <summary>
    /// Does nothing outside a room, so offline play never sets allowSummitShop. Only transitions
    /// act: becoming master enables the shop and publishes config, and losing master status
    /// disables it.
    /// </summary>
    private void CheckHostStatus()
    {
        if (!PhotonNetwork.InRoom) return;

        if (PhotonNetwork.IsMasterClient)
        {
            // The IsHost check makes the publish happen once per promotion, not on every 2 s
            // watchdog tick.
            if (!IsHost)
            {
                IsHost = true;
                allowSummitShop = true;
                PublishHostConfig();
            }
        }
        else
        {
            // A client that was never host keeps whatever allowSummitShop the shopConfig callback
            // set.
            if (IsHost)
            {
                IsHost = false;
                allowSummitShop = false;
            }
        }
    }

    /// <summary>
    /// Only the master client writes the property, and only after the props manager exists.
    /// </summary>
    private void PublishHostConfig()
    {
        if (!PhotonNetwork.IsMasterClient || _propsManager == null) return;

        _propsManager.SetRoomProperty("shopConfig", PackConfigData());
    }

    /// <summary>
    /// Periodically checks host status since IsMasterClient can change
    /// without any Photon callback firing on some game versions.
    /// </summary>
    private IEnumerator HostStatusWatchdog()
    {
        // One WaitForSeconds instance is reused on every cycle instead of being allocated each
        // loop.
        var wait = new WaitForSeconds(2f);
        while (true)
        {
            CheckHostStatus();
            yield return wait;
        }
    }

    /// <summary>
    /// Writes one "PREFIX_key=value" line per config entry. For example, "PRICE_Antidote=25",
    /// "MIN_Shore_LuggageBig=3" and "ENABLE_Beehive=False", since bool prints as True or False.
    /// </summary>
    private string PackConfigData()
    {
        var builder = new StringBuilder();

        // Pack item enable/disable states
        foreach (var (itemName, enableConfig) in itemEnableConfigs) builder.AppendLine($"ENABLE_{itemName}={enableConfig.Value}");

        // Pack item prices
        foreach (var (itemName, priceConfig) in itemPriceConfigs) builder.AppendLine($"PRICE_{itemName}={priceConfig.Value}");

        // Pack luggage configs
        foreach (var (key, minConfig) in luggageMinConfigs) builder.AppendLine($"MIN_{key}={minConfig.Value}");

        // Custom-only items have no config entries, so their prices and enabled flags are never
        // sent.
        foreach (var (key, maxConfig) in luggageMaxConfigs) builder.AppendLine($"MAX_{key}={maxConfig.Value}");

        // Pack other settings
        builder.AppendLine($"PERSIST_COINS={persistCoinsBetweenRuns.Value}");

        // Base64 over UTF-8 turns the multi-line text into one plain string that fits a string
        // room property.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(builder.ToString()));
    }

    /// <summary>
    /// Applies the host's values line by line to this client's config entries. Unknown keys,
    /// malformed lines and unparsable values are skipped, and saving is turned back on after the
    /// catch, even when decoding fails.
    /// </summary>
    private void UnpackConfigData(string configData)
    {
        Config.SaveOnConfigSet = false; // The client's own config file keeps its settings
        try
        {
            var decodedBytes = Convert.FromBase64String(configData);
            var decodedData = Encoding.UTF8.GetString(decodedBytes);
            // AppendLine may end lines with "\r\n". Splitting on '\n' leaves a trailing '\r',
            // which bool.TryParse and int.TryParse both accept as trailing whitespace.
            var lines = decodedData.Split('\n');

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Splits at the first '=' only, so the value side keeps any later '=' characters.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;

                var key = parts[0];
                var value = parts[1];

                if (key.StartsWith("ENABLE_"))
                {
                    var itemName = key.Substring("ENABLE_".Length);
                    // Only keys that already exist locally are applied, so items the host has but
                    // this client lacks are ignored. Setting .Value replaces this client's value
                    // for the session only, as saving is off while the host's values are applied.
                    if (bool.TryParse(value, out var enabled) && itemEnableConfigs.ContainsKey(itemName))
                        itemEnableConfigs[itemName].Value = enabled;
                }
                else if (key.StartsWith("PRICE_"))
                {
                    var itemName = key.Substring("PRICE_".Length);
                    if (int.TryParse(value, out var price) && itemPriceConfigs.ContainsKey(itemName))
                        itemPriceConfigs[itemName].Value = price;
                }
                else if (key.StartsWith("MIN_"))
                {
                    var keyPart = key.Substring("MIN_".Length);
                    // For example, "MIN_Kiln_LuggageEpic=12" sets the min entry for key
                    // "Kiln_LuggageEpic" to 12.
                    if (int.TryParse(value, out var min) && luggageMinConfigs.ContainsKey(keyPart)) luggageMinConfigs[keyPart].Value = min;
                }
                else if (key.StartsWith("MAX_"))
                {
                    var keyPart = key.Substring("MAX_".Length);
                    if (int.TryParse(value, out var max) && luggageMaxConfigs.ContainsKey(keyPart)) luggageMaxConfigs[keyPart].Value = max;
                }
                else if (key == "PERSIST_COINS")
                {
                    // The host's persistence setting then decides whether this client's coins
                    // reset at the airport.
                    if (bool.TryParse(value, out var persist)) persistCoinsBetweenRuns.Value = persist;
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"Error unpacking config: {ex.Message}");
        }
        // Restored so later local config edits are written to the file again.
        Config.SaveOnConfigSet = true;
    }

    // IInRoomCallbacks implementation
    public void OnJoinedRoom()
    {
        // Photon invokes this through AddCallbackTarget, and SetupPhotonManager's join callback
        // also calls CheckHostStatus. Repeated calls are harmless because only transitions act.
        CheckHostStatus();
    }

    public void OnLeftRoom()
    {
        // Leaving a room disables the shop until a new room's host status or config arrives.
        IsHost = false;
        allowSummitShop = false;
    }

    /// <summary>
    /// Lets a promoted client take over hosting and publish its own config.
    /// </summary>
    public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        CheckHostStatus();
    }

    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        // Republishes the current settings whenever someone joins.
        if (IsHost && _propsManager != null) PublishHostConfig();
    }

    public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
    }

    public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
    }

    public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
    {
    }

    public void OnConnected()
    {
        // Required by IConnectionCallbacks
    }

    public void OnConnectedToMaster()
    {
        // Required by IConnectionCallbacks
    }

    public void OnDisconnected(DisconnectCause cause)
    {
        // Required by IConnectionCallbacks
    }

    public void OnRegionListReceived(RegionHandler regionHandler)
    {
        // Required by IConnectionCallbacks
    }

    public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
    {
        // Required by IConnectionCallbacks
    }

    public void OnCustomAuthenticationFailed(string debugMessage)
    {
        // Required by IConnectionCallbacks
    }

    public void OnFriendListUpdate(List<FriendInfo> friendList)
    {
        // Required by IMatchmakingCallbacks
    }

    public void OnCreatedRoom()
    {
        // Required by IMatchmakingCallbacks
    }

    public void OnCreateRoomFailed(short returnCode, string message)
    {
        // Required by IMatchmakingCallbacks
    }

    public void OnJoinRoomFailed(short returnCode, string message)
    {
        // Required by IMatchmakingCallbacks
    }

    public void OnJoinRandomFailed(short returnCode, string message)
    {
        // Required by IMatchmakingCallbacks
    }

    // ---------------- GUI -----------------

    public static string Name { get; } = "PEAKSHOP";
    public static string Version { get; } = "0.1.0";

    /// <summary>
    /// Set only while this client is the room's master client. CheckHostStatus compares against it
    /// to detect changes in master status.
    /// </summary>
    public bool IsHost;
    /// <summary>
    /// Master switch for hotkeys, luggage coins and purchases. It is set by CheckHostStatus on the
    /// host and by the shopConfig callback on other clients, and cleared on leaving a room or
    /// losing master status.
    /// </summary>
    public bool allowSummitShop;
    private ConfigEntry<KeyCode> openSummitSupplyShop = null!;
    private ConfigEntry<bool> useModifierKey = null!;
    private ConfigEntry<KeyCode> modifierKey = null!;
    private GameObject? audioHost;
    private AudioSource? audioSource;
    private AudioClip? coinSoundClip;
    private ConfigEntry<string> customItems = null!;
    private ConfigEntry<float> coinSoundVolume = null!;
    private ConfigEntry<bool> showCoinNotifications = null!;
    private ConfigEntry<int> coinNotificationSize = null!;
    private ConfigEntry<string> coinNotificationColor = null!;
    private ConfigEntry<bool> persistCoinsBetweenRuns = null!;

    // Coin & shop state
    private bool showShop;
    /// <summary>
    /// Coins are held locally on each client and are not sent over the network. Every change must
    /// call InvalidateUICache so the buy buttons reflect the new balance.
    /// </summary>
    private int playerCoins;
    private GameObject? notificationCanvas;
    private GameObject? currentNotificationObj;
    /// <summary>
    /// Kept across frames, so the grid stays at the same scroll offset when the shop is reopened.
    /// </summary>
    private Vector2 scrollPosition = Vector2.zero;
    private TMP_FontAsset? gameFont;
    private TMP_FontAsset? _cachedGameFont;
    
    private Harmony _harmony;
    /// <summary>
    /// Set when the hotkey toggles the shop. While it is set and the shop is closed, OnGUI relocks
    /// and hides the cursor once, then clears it.
    /// </summary>
    private bool _cursorStateSet;
    private GUIStyle? _disabledButtonStyle;
    private GUIStyle? _enabledButtonStyle;
    /// <summary>
    /// Guards one-time style creation, which has to happen inside OnGUI, where GUI.skin is
    /// available.
    /// </summary>
    private bool _guiStylesInitialized;
    
    // UI Cache fields
    private bool _uiCacheValid;
    /// <summary>
    /// Layout values computed by UpdateUICache and reused every OnGUI frame until the next
    /// invalidation.
    /// </summary>
    private int _cachedItemsPerRow;
    private int _cachedTotalItems;
    private int _cachedRows;
    private float _cachedTotalWidth;
    private float _cachedTotalHeight;
    private float _cachedTotalWindowWidth;
    private float _cachedTotalWindowHeight;
    private float _cachedWindowX;
    private float _cachedWindowY;
    
    // Constants
    private const float itemIconSize = 128f; // Icon size in pixels
    /// <summary>
    /// Each cell is 200×200 with a 2 px gap, so one row or column step is 202 px.
    /// </summary>
    private const float itemWidth = 200f; // Item cell width in pixels
    private const float itemHeight = 200f; // Item cell height in pixels
    private const float spacing = 2f; // Spacing between items in pixels

    /// <summary>
    /// Clearing the affordability map makes UpdateUICache refill it with the current coin total.
    /// </summary>
    private void InvalidateUICache()
    {
        _uiCacheValid = false;
        _cachedCanAfford.Clear();
    }
    
    /// <summary>
    /// Builds the two button styles from the current skin on the first OnGUI call. The disabled
    /// style adds grey text and a translucent dark 2×2 background, while the enabled one keeps the
    /// skin's background with white text.
    /// </summary>
    private void InitializeGUIStyles()
    {
        if (_guiStylesInitialized) return;
        
        _disabledButtonStyle = new GUIStyle(GUI.skin.button);
        _disabledButtonStyle.normal.textColor = new Color(.3f, .3f, .3f, .8f);
        _disabledButtonStyle.hover.textColor = new Color(.3f, .3f, .3f, .8f);
        _disabledButtonStyle.active.textColor = new Color(.3f, .3f, .3f, .8f);
        _disabledButtonStyle.normal.background = MakeTexture(2, 2, new Color(.2f, .2f, .2f, .6f));

        _enabledButtonStyle = new GUIStyle(GUI.skin.button);
        _enabledButtonStyle.normal.textColor = Color.white;
        _enabledButtonStyle.hover.textColor = Color.white;
        _enabledButtonStyle.active.textColor = Color.white;
        
        _guiStylesInitialized = true;
    }
    
    /// <summary>
    /// Example on a 1920×1080 screen with 150 items: (1920−100)/202 gives 9 per row, at least 3.
    /// Rows are ceil(150/9) = 17, the grid is 1816×3432, and the window is 1856 wide and min(3512,
    /// 980) = 980 tall. X = clamp(32, 10, 54) = 32 and Y = clamp(50, 10, 90) = 50.
    /// </summary>
    private void UpdateUICache()
    {
        if (_uiCacheValid) return;
        
        // Calculate layout parameters
        _cachedItemsPerRow = Mathf.Max(3, Mathf.FloorToInt((Screen.width - 100) / (itemWidth + spacing)));
        
        // The count is taken from shopItems, so BuildShopItems must invalidate the cache whenever
        // the list changes.
        _cachedTotalItems = shopItems.Count;
        _cachedRows = Mathf.CeilToInt((float)_cachedTotalItems / _cachedItemsPerRow);
        
        // Calculate grid size
        _cachedTotalWidth = (itemWidth + spacing) * _cachedItemsPerRow - spacing;
        _cachedTotalHeight = (itemHeight + spacing) * _cachedRows - spacing;
        
        // Window size - ensure it's large enough for the grid layout
        _cachedTotalWindowWidth = _cachedTotalWidth + 40; // Extra padding for scrollbar
        // The window's height is capped at the screen height minus 100, and the scroll view
        // handles the overflow.
        _cachedTotalWindowHeight = Mathf.Min(_cachedTotalHeight + 80, Screen.height - 100); // Extra padding for header
        
        // Centres the window while keeping a 10 px margin from the screen edges.
        _cachedWindowX = Mathf.Clamp((Screen.width - _cachedTotalWindowWidth) / 2, 10, Screen.width - _cachedTotalWindowWidth - 10);
        _cachedWindowY = Mathf.Clamp((Screen.height - _cachedTotalWindowHeight) / 2, 10, Screen.height - _cachedTotalWindowHeight - 10);
        
        // Cache affordability
        foreach (var (itemName, (price, _, _)) in shopItems)
        {
            // One entry per offered item. The map is cleared on each invalidation, so it never
            // holds entries for removed items.
            _cachedCanAfford[itemName] = playerCoins >= price;
        }
        
        _uiCacheValid = true;
    }

    /// <summary>
    /// Unity calls this several times per frame. With the shop closed it only restores the cursor.
    /// With the shop open it frees the cursor, refreshes the cache if needed, and draws the window,
    /// labels, Close button and a scrolling grid of item cells.
    /// </summary>
    private void OnGUI()
    {
        if (!showShop)
        {
            // Reset cursor state when shop closes
            if (_cursorStateSet)
            {
                // Relocking happens once per close, because the flag is cleared right after.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                _cursorStateSet = false;
            }
            return;
        }

        // Only set cursor state when it's not already in the desired state
        if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        {
            // Writes cursor state only when it differs, instead of on every OnGUI call.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        
        // Cache and styles are updated before any drawing that uses the cached sizes or the button
        // styles.
        UpdateUICache();
        InitializeGUIStyles();

        // Window area
        GUI.Box(new(_cachedWindowX, _cachedWindowY, _cachedTotalWindowWidth, _cachedTotalWindowHeight), "Summit Supply Shop");

        // Coins display - centered at top
        var originalAlignment = GUI.skin.label.alignment;
        GUI.skin.label.alignment = TextAnchor.UpperCenter;
        // The label alignment is set temporarily and restored below, because GUI.skin is shared
        // with all IMGUI drawing.
        GUI.Label(new(_cachedWindowX + 10, _cachedWindowY + 30, _cachedTotalWindowWidth - 20, 20), $"Your Coins: {playerCoins}");
        GUI.Label(new(_cachedWindowX + 10, _cachedWindowY + 50, _cachedTotalWindowWidth - 20, 20), $"Items: {_cachedTotalItems}");
        GUI.skin.label.alignment = originalAlignment;

        // Close button
        if (GUI.Button(new(_cachedWindowX + _cachedTotalWindowWidth - 110, _cachedWindowY + 30, 100, 30), "Close"))
            showShop = false;

        // Grid area with fixed viewport
        var viewRect = new Rect(_cachedWindowX + 10, _cachedWindowY + 80, _cachedTotalWidth, _cachedTotalWindowHeight - 80 - 10);
        // The content is the full grid height, so the scroll view scrolls whenever the grid is
        // taller than the capped viewport.
        var contentRect = new Rect(0, 0, _cachedTotalWidth - 20, _cachedTotalHeight);

        // Cell positions inside the scroll view are relative to the content rect, starting at 0,0.
        scrollPosition = GUI.BeginScrollView(viewRect, scrollPosition, contentRect);

        // Draw items in native square cells
        var currentIndex = 0;
        for (var row = 0; row < _cachedRows; row++)
        for (var col = 0; col < _cachedItemsPerRow; col++)
        {
            // Stops the last, partly filled row. Later rows draw nothing because the index is
            // already past the end.
            if (currentIndex >= _cachedTotalItems) break;

            // ElementAt walks the dictionary from its start for each cell, in the same order
            // shopItems enumerates.
            var item = shopItems.ElementAt(currentIndex);
            var itemX = col * (itemWidth + spacing);
            var itemY = row * (itemHeight + spacing);
            // Example: item 10 with 9 per row is drawn at row 1, column 1, at position (202, 202).
            DrawItemButton(item.Key, item.Value.price, item.Value.itemID, itemX, itemY, itemWidth, itemHeight);
            currentIndex++;
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws a cell with the icon centred at the top, or a "?" box when no icon exists, then the
    /// name and price labels and a Buy button along the bottom edge.
    /// </summary>
    private void DrawItemButton(string itemName, int price, ushort itemId, float x, float y, float width, float height)
    {
        // Shared bounding box
        GUI.Box(new(x, y, width, height), "");

        // Draw icon in its native resolution
        var icon = GetItemIcon(itemId);
        // Centres the 128 px icon in the 200 px cell: (200−128)/2 = 36 px from the left edge.
        var iconX = x + (width - itemIconSize) / 2;
        var iconY = y + 5f;

        if (icon != null)
        {
            GUI.DrawTexture(new(iconX, iconY, itemIconSize, itemIconSize), icon);
        } 
        else
        {
            GUI.Box(new(iconX, iconY, itemIconSize, itemIconSize), "?");
        }

        // Draw item name below icon - but keep it mostly within bounds if possible
        var displayName = itemName.Length > 30 ? itemName.Substring(0, 30) + "..." : itemName;
        var originalAlignment = GUI.skin.label.alignment;
        GUI.skin.label.alignment = TextAnchor.UpperCenter;
        // The name starts 8 px below the icon, at y + 136. The price label sits 12 px below that.
        var nameY = y + itemIconSize + 8;
        GUI.Label(new(x + 2, nameY, width - 4, 24), displayName);

        // Draw price
        GUI.Label(new(x + 2, nameY + 12, width - 4, 24), $"{price} coins");
        GUI.skin.label.alignment = originalAlignment;

        // Draw buy button using cached affordability and pre-initialized styles
        bool canAfford = _cachedCanAfford.TryGetValue(itemName, out var cachedAfford) ? cachedAfford : playerCoins >= price;
        // The grey style is only visual and the button still responds. BuyItem itself refuses when
        // coins fall short.
        var buttonStyle = canAfford ? _enabledButtonStyle : _disabledButtonStyle;
        
        // The cached price and ID from shopItems are passed along, so the purchase uses the price
        // shown.
        if (GUI.Button(new(x + 2, y + height - 26, width - 4, 30), "Buy", buttonStyle)) BuyItem(itemName, price, itemId);
    }

    /// <summary>
    /// Looks up the item's UI icon by ID, storing found icons. A missing item, a null icon or an
    /// exception returns null, so the lookup runs again on later OnGUI calls.
    /// </summary>
    private Texture2D? GetItemIcon(ushort itemId)
    {
        // Check cache first
        if (_itemIconCache.TryGetValue(itemId, out var cachedIcon))
            return cachedIcon;

        try
        {
            if (ItemDatabase.TryGetItem(itemId, out var item))
            {
                var icon = item.UIData.GetIcon();
                // Cache only icons that were found
                if (icon != null)
                    _itemIconCache[itemId] = icon;
                // A null icon is returned without caching, so the cell shows "?" and the next draw
                // tries again.
                return icon;
            }
        }
        catch
        {
            // ignored
        }

        // Reached when the database has no item for this ID, or after a swallowed exception.
        return null;
    }

    // Helper method to create colored textures
    private static Texture2D MakeTexture(int width, int height, Color color)
    {
        // Fills a width×height texture with one flat colour. Here it is used for the disabled
        // button background at 2×2, and Apply uploads the pixels to the GPU.
        var pixels = new Color[width * height];
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = color;

        var texture = new Texture2D(width, height);
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}

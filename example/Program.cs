// The start: plays the mod loader's and the game's part around the shop plugin. It builds the game's world,
// loads the plugin as the loader does, then plays one command a line from standard input (see README.md).

using System;
using System.Globalization;
using System.Linq;
using PEAKSHOP;
using Photon.Pun;
using PhotonCustomPropsUtils;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

Game.Start();
while (Console.ReadLine() is { } line && Game.Play(line.Trim()))
{
}

public static class Game
{
    /// <summary>
    /// Each frame advances Time.time by this much, so wait 1 runs Math.Round(1 / 0.1) = 10 frames.
    /// </summary>
    private const float FrameSeconds = 0.1f;

    // The items the game's database holds here, by their ids.
    private static readonly (ushort id, string name)[] DatabaseItems =
    {
        (0, "Airline Food"), (2, "Antidote"), (6, "Backpack"), (7, "Bandages"), (18, "Piton"), (24, "Cure-All"),
        (27, "Energy Drink"), (29, "First Aid Kit"), (32, "Flare"), (42, "Lantern"), (65, "Rope Spool"),
        (116, "Climbing Chalk"), (166, "Fanny Pack"), (168, "Jetpack")
    };

    public static Plugin Plugin { get; private set; } = null!;

    public static void Start()
    {
        // The game's world, kept across scenes: the local character with empty pockets and an empty
        // backpack worn, the item database, the climb's progress points and the game's font.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        var world = new GameObject("World");
        Object.DontDestroyOnLoad(world);
        var character = Character.localCharacter = world.AddComponent<Character>();
        var backpack = character.player.backpackSlot;
        backpack.backpackType = BackpackSlot.BackpackType.Backpack;
        backpack.data = new ItemInstanceData(Guid.NewGuid());
        backpack.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
        var database = new ItemDatabase();
        foreach (var (id, name) in DatabaseItems)
            database.Objects.Add(new Item { itemID = id, name = name, UIData = { icon = new Texture2D(128, 128) { name = name } } });
        world.AddComponent<MountainProgressHandler>().progressPoints = Enum.GetValues<Biome.BiomeType>()
            .Select(biome => new MountainProgressHandler.ProgressPoint { biome = biome }).ToArray();
        _ = new TMP_FontAsset { faceInfo = new FaceInfo { familyName = "Daruma Drop One" } };

        // The loader: the props helper first (the shop's hard dependency), then the shop, on a kept object.
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        // Added first, so its Awake has marked it ready and raised OnReady before the Plugin is
        // constructed; GetManager, used by the config command, needs that loaded instance.
        loader.AddComponent<PhotonCustomPropsUtilsPlugin>();
        Plugin = loader.AddComponent<Plugin>();
    }

    // Unloads everything, the plugin first, and leaves the room.
    public static void Stop()
    {
        // Destroying the loader object destroys both of its components; the helper's OnDestroy
        // then drops its managers as Photon callback targets, so the LeaveRoom below reaches none
        // of them.
        if (Plugin != null) Object.Destroy(Plugin.gameObject);
        foreach (var obj in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(obj);
        PhotonNetwork.LeaveRoom();
        Input.Held.Clear();
        Plugin = null!;
    }

    // Plays one command; false on quit.
    public static bool Play(string line)
    {
        if (Plugin == null) Start();
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The text after the first word: for click 10 20 it is 10 20, while click reads words[1]
        // and words[2] itself; a one-word command gets an empty argument.
        var argument = line.Length > words[0].Length ? line[(words[0].Length + 1)..].Trim() : "";
        Action? show = null;
        switch (words[0])
        {
            case "wait":
                // Returns before the frame at the end, so wait 0.5 runs exactly five frames and
                // prints nothing.
                RunFrames(float.Parse(argument, CultureInfo.InvariantCulture));
                return true;
            case "keys":
                // Key names ignore case, so f1 holds F1; the keys stay held for two frames, and
                // the closing frame of Play runs with none held.
                foreach (var key in words.Skip(1)) Input.Held.Add(Enum.Parse<KeyCode>(key, true));
                RunFrames(0.2f);
                Input.Held.Clear();
                break;
            case "host":
                PhotonNetwork.CreateRoom("room");
                break;
            case "join":
                PhotonNetwork.JoinRoom("room");
                break;
            case "enter":
                PhotonNetwork.CurrentRoom!.AddPlayer(new Photon.Realtime.Player(false));
                break;
            case "master":
                PhotonNetwork.SetMasterClient(PhotonNetwork.IsMasterClient
                    ? PhotonNetwork.CurrentRoom!.Players.First(player => !player.IsLocal)
                    : PhotonNetwork.LocalPlayer);
                break;
            case "leave":
                PhotonNetwork.LeaveRoom();
                break;
            case "config":
                // Stored as the plugin's id, an underscore and shopConfig; the helper then raises
                // the change callbacks registered for shopConfig, and outside a room nothing is
                // set.
                PhotonCustomPropsUtilsPlugin.GetManager(Plugin.Id).SetRoomProperty("shopConfig", argument);
                break;
            case "props":
                show = ShowProperties;
                break;
            case "biome":
                var reached = Enum.Parse<Biome.BiomeType>(argument, true);
                foreach (var point in MountainProgressHandler.Instance!.progressPoints.Where(p => p.biome == reached))
                    point.Reached = true;
                break;
            case "luggage":
                var luggage = new GameObject(argument).AddComponent<Luggage>();
                // The argument names the object and, if it is exactly a SpawnPool name such as
                // LuggageCursed, its pool; unlike the biome parse this one is case-sensitive, and
                // other text gives None.
                luggage.spawnPool = Enum.TryParse<SpawnPool>(argument, out var pool) ? pool : SpawnPool.None;
                GlobalEvents.TriggerLuggageOpened(luggage, Character.localCharacter!);
                break;
            case "scene":
                SceneManager.LoadScene(argument);
                break;
            case "screen":
                show = ShowScreen;
                break;
            case "click":
                Input.Click = new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                break;
            case "scroll":
                Input.Wheel = float.Parse(argument, CultureInfo.InvariantCulture);
                break;
            case "inv":
                show = ShowInventory;
                break;
            case "quit":
                Stop();
                return false;
            default:
                Console.WriteLine($"Unknown command: {line}");
                return true;
        }

        // Every command but wait, quit and unknown ones ends with one frame, so coroutines, timed
        // destroys and OnGUI act on the change before show prints.
        Engine.Frame(FrameSeconds);
        show?.Invoke();
        return true;
    }

    private static void RunFrames(float seconds)
    {
        // The count is seconds over FrameSeconds, rounded: 0.04 runs no frame and 0.26 runs three.
        for (var frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++) Engine.Frame(FrameSeconds);
    }

    private static void ShowProperties()
    {
        if (PhotonNetwork.CurrentRoom == null) Console.WriteLine("Not in a room.");
        else
            foreach (var (key, value) in PhotonNetwork.CurrentRoom.CustomProperties)
                Console.WriteLine($"{key} = {value}");
    }

    private static void ShowScreen()
    {
        foreach (var control in GUI.Drawn)
            Console.WriteLine($"{control.Kind} \"{control.Text}\" at ({control.Rect.x:0.#}, {control.Rect.y:0.#}, " +
                              $"{control.Rect.width:0.#}, {control.Rect.height:0.#})" +
                              (control.Style == null ? "" : $" colour {Hex(control.Style.normal.textColor)}"));
        foreach (var text in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
            Console.WriteLine($"Text \"{text.text}\" size {text.fontSize} colour {Hex(text.color)} font {text.font?.faceInfo.familyName}");
        Console.WriteLine($"Cursor {Cursor.lockState}, visible {Cursor.visible}");
    }

    private static string Hex(Color colour)
    {
        static string Byte(float channel) => ((int)Math.Round(channel * 255)).ToString("X2");
        // Channels scale to 0..255 and round; alpha is added only below 1, so white prints #FFFFFF
        // and Color(1, 1, 1, 0.5) prints #FFFFFF80.
        return "#" + Byte(colour.r) + Byte(colour.g) + Byte(colour.b) + (colour.a < 1 ? Byte(colour.a) : "");
    }

    private static void ShowInventory()
    {
        var player = Character.localCharacter!.player;
        BackpackData? backpack = null;
        player.backpackSlot.data?.TryGetDataEntry(DataEntryKey.BackpackData, ref backpack);
        Console.WriteLine("Pockets: " + string.Join(", ", player.itemSlots.Select(Name)));
        Console.WriteLine("Backpack: " + (backpack == null ? "none" : string.Join(", ", backpack.itemSlots.Select(Name))));
        Console.WriteLine("Hand: " + (Character.localCharacter.refs.items.currentItem ?? "empty"));
    }

    private static string Name(ItemSlot slot) => slot.item?.name ?? "empty";
}

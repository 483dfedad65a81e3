// The host example: it plays the game's part. It starts the game stand-in, loads the plug-in as the mod
// loader does, then reads one command a line (typed, or piped from a file), runs frames at 1/30 s where
// time passes, and prints the mod's log, the chat, the screen's messages and what the command shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using WishDragon;

public static class Program
{
    /// <summary>
    /// Reading stops when input ends, as when a piped file runs out and ReadLine gives null, or
    /// when Run returns false for quit.
    /// </summary>
    private static void Main()
    {
        Host.Start();
        Console.WriteLine("Type a command (level, look, carry N, chat TEXT, hold z 2, screen, quit, ...).");
        string line;
        while ((line = Console.ReadLine()) != null && Host.Run(line)) { }
    }
}

/// <summary>
/// Keeps three things across commands: the loaded plug-in, the numbered list from the last look,
/// and an enemy counter. Every command that lets time pass goes through Wait, which steps the
/// engine in fixed frames.
/// </summary>
public static class Host
{
    /// <summary>
    /// Each engine frame the host runs advances time by exactly this step, so every wait is a whole
    /// number of frames.
    /// </summary>
    private const float Frame = 1f / 30f;
    private static BaseUnityPlugin _plugin;
    // What the last look listed, so a number names the same object.
    private static readonly List<GameObject> Seen = new List<GameObject>();
    /// <summary>
    /// Only ever counts up, so the prefix increment names spawned enemies Enemy 1, Enemy 2, and so
    /// on, even after earlier ones die.
    /// </summary>
    private static int _enemies;

    public static void Start()
    {
        // Boot runs first so the managers, the local player, the prefabs and the camera exist
        // before the plug-in is added. Single throws unless the assembly holds exactly one class
        // marked as a plug-in. One frame then runs so the new component gets its first update.
        Game.Boot();
        _plugin = Chainloader.Load(typeof(Plugin).Assembly).Single();
        Wait(Frame);
    }

    // With showHud, each change of the ability indicator is printed as it happens.
    public static void Wait(float seconds, bool showHud = false)
    {
        // The starting text is read before any frame runs, so only changes made during this wait
        // are printed.
        string shown = Hud();
        // The frame count is seconds divided by the frame length, rounded, and at least 1. For
        // example, 0.5 s gives 15 frames, 2.1 s gives 63, and 0 still gives 1.
        for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / Frame)); i < n; i++)
        {
            EngineLoop.Frame(Frame);
            var hud = Hud();
            // A null text is never printed, but shown still becomes null, so a HUD that vanishes
            // and comes back with the same text is printed again.
            if (showHud && hud != null && hud != shown) Console.WriteLine("HUD: " + hud);
            shown = hud;
        }
    }

    /// <summary>
    /// Gives the last non-null text in GUI.Drawn, or null when no drawn entry has text.
    /// </summary>
    private static string Hud() => GUI.Drawn.Select(d => d.text).LastOrDefault(t => t != null);

    /// <summary>
    /// Invariant culture makes 0.5 parse the same under any system locale. A malformed number
    /// throws FormatException, which Run reports.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 At(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    /// <summary>
    /// Numbers are 1-based positions in the last look. A number out of range throws
    /// ArgumentOutOfRangeException, which is an ArgumentException and so is caught by Run.
    /// </summary>
    private static GameObject Numbered(string s) => Seen[int.Parse(s) - 1];
    /// <summary>
    /// Names match without regard to case, and the first match wins when two players share a name.
    /// </summary>
    private static PlayerAvatar Named(string name) =>
        SemiFunc.PlayerGetAll().FirstOrDefault(p => string.Equals(p.playerName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"no player named {name}");

    // Runs one command; false once it is quit.
    public static bool Run(string line)
    {
        // Empty entries are dropped, so extra spaces between words do not shift the arguments, and
        // a blank line does nothing.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        // Joins the words from position i onward with single spaces, so runs of spaces inside chat
        // text collapse to one.
        string rest(int i) => string.Join(" ", a.Skip(i));
        try
        {
            // Only the command word ignores case; the compared arguments open, host and guest must
            // be lowercase.
            switch (a[0].ToLowerInvariant())
            {
                case "quit": return false;
                // Only level open builds the truck without its side and front walls; any other
                // second word, or none, gives the walled truck.
                case "level": Game.Level(a.Length > 1 && a[1] == "open"); Wait(0.5f); break;
                case "shop": Shop(); break;
                case "look": Look(); break;
                case "move": Numbered(a[1]).transform.position = At(a, 2); Wait(0.5f); break;
                case "carry":
                    var altar = UnityEngine.Object.FindObjectOfType<Altar>() ?? throw new ArgumentException("no altar in this level");
                    // Puts the numbered object 0.3 units out along the first altar's forward axis.
                    // For example, an altar at (0, 0, 10) facing +Z gives (0, 0, 10.3).
                    Numbered(a[1]).transform.position = altar.transform.position + altar.transform.forward * 0.3f;
                    Wait(0.5f);
                    break;
                case "turn":
                    var me = PlayerAvatar.instance.transform;
                    // Multiplying on the left turns about the world's vertical axis by the given
                    // degrees, so turn 90 twice faces the reverse way. No time passes.
                    me.rotation = Quaternion.Euler(0f, F(a[1]), 0f) * me.rotation;
                    break;
                // chat goes through the send path, which is an RPC to everyone in a room and a
                // direct call when alone. say calls the receiving method on the named player's
                // avatar, so it prints as that player's message without any RPC.
                case "chat": PlayerAvatar.instance.ChatMessageSend(rest(1), ""); Wait(0.5f); break;
                case "say": Named(a[1]).ChatMessageSendRPC(rest(2)); Wait(0.5f); break;
                case "hold":
                    // The key name is parsed without regard to case, and an unknown name throws
                    // ArgumentException. The key stays pressed for the whole wait, and one more
                    // frame runs after release so the release is seen too. HUD changes are printed
                    // throughout.
                    var key = Keyboard.current[(Key)Enum.Parse(typeof(Key), a[1], true)];
                    key.isPressed = true;
                    Wait(F(a[2]), true);
                    key.isPressed = false;
                    Wait(Frame, true);
                    break;
                case "wait": Wait(F(a[1])); break;
                case "enemy": Game.AddEnemy($"Enemy {++_enemies}", At(a, 1)); Wait(Frame); break;
                case "player": Game.AddPlayer(a[1], At(a, 2)); Wait(Frame); break;
                case "grab":
                    // Grab returns false while the item's view is blocked after a forced release.
                    // An object without PhysGrabObject throws before any grab.
                    var grabbed = PlayerAvatar.instance.physGrabber.Grab(Numbered(a[1]).GetComponent<PhysGrabObject>()
                        ?? throw new ArgumentException("that is not an item"));
                    Console.WriteLine(grabbed ? "Grabbed." : "It slips away.");
                    Wait(0.5f);
                    break;
                case "equip":
                    var equippable = Numbered(a[1]).GetComponent<ItemEquippable>();
                    // The local player's view ID tells RequestEquip which player asks. An object
                    // without ItemEquippable skips the call and reports Not equipped.
                    equippable?.RequestEquip(-1, PlayerAvatar.instance.photonView.ViewID);
                    Console.WriteLine(equippable != null && equippable.IsEquipped ? "Equipped." : "Not equipped.");
                    Wait(0.5f);
                    break;
                case "inventory":
                    int n = 0;
                    // Spots are numbered from 1. When an item has no attributes or its icon has no
                    // sprite, the null-conditional leaves that name blank rather than throwing.
                    foreach (var spot in Inventory.instance.spots)
                        Console.WriteLine($"{++n}: " + (spot.CurrentItem == null ? "empty"
                            : $"{spot.CurrentItem.GetComponent<ItemAttributes>()?.item.itemName} (icon {spot.Icon.sprite?.name})"));
                    break;
                case "menu":
                    // Pages are printed in open order, each with its button labels. click acts on
                    // the last page in this list.
                    foreach (var page in REPOPopupPage.OpenPages)
                    {
                        Console.WriteLine($"[{page.headerText}]");
                        foreach (var button in page.Buttons) Console.WriteLine("  " + button.labelText);
                    }
                    if (REPOPopupPage.OpenPages.Count == 0) Console.WriteLine("No menu page is open.");
                    break;
                case "click":
                    var top = REPOPopupPage.OpenPages.LastOrDefault() ?? throw new ArgumentException("no menu page is open");
                    // The number is a 1-based index into the last open page's buttons, and onClick
                    // is invoked directly.
                    top.Buttons[int.Parse(a[1]) - 1].onClick();
                    Wait(0.5f);
                    break;
                case "as": Game.PlayAs(Named(a[1])); Wait(Frame); break;
                case "screen":
                    if (Hud() != null) Console.WriteLine("HUD: " + Hud());
                    // Prints at most the five newest screen messages. With 7 messages, Skip(2)
                    // leaves messages 3 to 7.
                    foreach (var message in SemiFunc.Messages.Skip(Math.Max(0, SemiFunc.Messages.Count - 5))) Console.WriteLine("Message: " + message);
                    break;
                // The currency stat is printed with a K suffix, so 12 shows as $12K.
                case "money": Console.WriteLine($"Money: ${SemiFunc.StatGetRunCurrency()}K"); break;
                case "health":
                    var local = PlayerAvatar.instance;
                    Console.WriteLine($"Health {local.playerHealth.Current}/{local.playerHealth.Max}, grab strength {local.physGrabber.Strength:0.##}");
                    break;
                // For the command config Big Things Scale 2, the candidates are section Big with
                // key Things, then section Big Things with key Scale, and the second exists. The
                // last word is never tried as a key, so a value word must follow.
                case "config":
                    // A section's name may hold spaces: the first split that names a setting is taken.
                    var def = Enumerable.Range(2, Math.Max(0, a.Length - 3)).Select(i => new ConfigDefinition(string.Join(" ", a[1..i]), a[i]))
                        .FirstOrDefault(_plugin.Config.ContainsKey) ?? throw new ArgumentException("no such setting");
                    var entry = _plugin.Config[def];
                    // The value is everything after the key word. It is parsed by the setting's
                    // type and clamped by the entry's Value setter, so the printed value shows the
                    // clamped result. A malformed value throws FormatException, or
                    // ArgumentException for an enum.
                    entry.SetSerializedValue(rest(Array.IndexOf(a, def.Key, 2) + 1));
                    Console.WriteLine($"{def.Section}.{def.Key} = {entry.GetSerializedValue()}");
                    Wait(2.1f);
                    break;
                case "room":
                    // host and guest call the matching PhotonNetwork methods; any other word
                    // leaves the room.
                    if (a[1] == "host") PhotonNetwork.HostRoom();
                    else if (a[1] == "guest") PhotonNetwork.JoinRoomAsGuest();
                    else PhotonNetwork.LeaveRoom();
                    Wait(2.1f);
                    break;
                default: Console.WriteLine($"Unknown command: {a[0]}"); break;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        {
            // Only these input errors are reported, and the loop goes on. Any other exception
            // leaves Run and Main unhandled and ends the program.
            Console.WriteLine($"Cannot do that: {e.Message}");
        }
        return true;
    }

    /// <summary>
    /// Loads the shop scene, whose manager sorts every known item into candidate lists. Each list
    /// is then printed by item asset name, with one extra list for each secret-shop type that has
    /// items.
    /// </summary>
    private static void Shop()
    {
        Game.Shop();
        var shop = ShopManager.instance;
        var lists = new[] { ("Items", shop.potentialItems), ("Consumables", shop.potentialItemConsumables),
                            ("Upgrades", shop.potentialItemUpgrades), ("Health packs", shop.potentialItemHealthPacks) }
            .Concat(shop.potentialSecretItems.Select(kv => ($"Secret {kv.Key}", kv.Value)));
        foreach (var (name, items) in lists) Console.WriteLine($"{name}: {string.Join(", ", items.Select(i => i.name))}");
        Wait(0.5f);
    }

    /// <summary>
    /// Clears the numbered list and rebuilds it. The order of the loops fixes the numbers: star
    /// orbs, altars, dragons, enemies, players, items, then the root of every audio source.
    /// </summary>
    private static void Look()
    {
        Seen.Clear();
        var lines = new List<string>();
        void Add(GameObject go, string what)
        {
            // An object already listed keeps its first number and description. This is why a
            // player or item that also owns an audio source is not listed a second time.
            if (go == null || Seen.Contains(go)) return;
            Seen.Add(go);
            // Only sources with a clip are shown, from the object and all its children. For
            // example, a clip named hum lasting 1.5 s appends " [sound hum 1.5 s]".
            var sounds = go.GetComponentsInChildren<AudioSource>().Where(s => s.clip != null)
                .Select(s => $" [sound {s.clip.name} {s.clip.length:0.0} s]");
            lines.Add($"{Seen.Count}. {what} at {go.transform.position:F1}{string.Concat(sounds)}");
        }

        foreach (var orb in UnityEngine.Object.FindObjectsOfType<StarOrb>())
        {
            // Reads the material on the child named Orb Visual. If that child, its renderer or its
            // material is missing, the texture name and glow colour part is left out.
            var look = orb.transform.Find("Orb Visual")?.GetComponent<MeshRenderer>()?.sharedMaterial;
            Add(orb.gameObject, $"star orb {orb.number}" + (look == null ? "" : $" ({look.GetTexture("_BaseTexture")?.name}, glow {look.GetColor("_EmissionColor")})"));
        }
        foreach (var altar in UnityEngine.Object.FindObjectsOfType<Altar>()) Add(altar.gameObject, "altar");
        foreach (var dragon in UnityEngine.Object.FindObjectsOfType<Dragon>()) Add(dragon.gameObject, dragon.name);
        // Before any level exists there is no enemy director, and an empty list stands in.
        foreach (var enemy in EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : new List<EnemyParent>())
        {
            // A despawned enemy is listed as despawned instead of with its health.
            var health = enemy.Body.GetComponent<EnemyHealth>();
            Add(enemy.gameObject, $"{enemy.enemyName}, " + (enemy.Despawned ? "despawned" : $"health {health.healthCurrent}/{health.health}"));
        }
        foreach (var p in SemiFunc.PlayerGetAll())
            Add(p.gameObject, $"player {p.playerName}{(p == PlayerAvatar.instance ? " (you)" : "")}, " +
                (p.IsDead ? "dead" : $"health {p.playerHealth.Current}/{p.playerHealth.Max}"));
        foreach (var item in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
        {
            var attributes = item.GetComponent<ItemAttributes>();
            // Equipped is checked first, so an item that is both equipped and grabbed is shown as
            // equipped.
            var state = item.GetComponent<ItemEquippable>()?.IsEquipped == true ? " (equipped)" : item.grabbed ? " (held)" : "";
            // An item without attributes is shown by its object name with "(Clone)" removed.
            Add(item.gameObject, (attributes != null ? attributes.item.itemName : item.name.Replace("(Clone)", "")) + state);
        }
        // Lists the root object of each audio source, so sound sources that are none of the kinds
        // above still get a number.
        foreach (var sound in UnityEngine.Object.FindObjectsOfType<AudioSource>()) Add(sound.transform.root.gameObject, sound.transform.root.name);

        if (lines.Count == 0) Console.WriteLine("Nothing to see.");
        lines.ForEach(Console.WriteLine);
    }
}

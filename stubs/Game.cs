// Stand-in for the game the plug-in runs in (not rebuilt): the types and members the plug-in names, with
// the private fields it reads by reflection, the three prefabs it loads by path, and a plain level made
// when the host asks (Game.Level): a truck room of box walls with its safety spawn point, level points
// inside and outside the truck, and the players. Damage, death, despawn and respawn, money, grabbing,
// equipping and chat do what their names say.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, mine, pocket_cart, tool }
    public enum itemSecretShopType { none, shelf }

    // What the screen showed, newest last.
    public static readonly List<string> Messages = new List<string>();

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => SceneManager.activeScene == "Level";
    public static bool IsSpectating() => PlayerAvatar.instance != null && PlayerAvatar.instance.IsDead;
    /// <summary>
    /// Always true in this stub. In the game it becomes false while a text field such as chat is
    /// being typed into.
    /// </summary>
    public static bool NoTextInputsActive() => true;

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.All.Where(p => p != null).ToList();
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewID) =>
        PlayerGetAll().FirstOrDefault(p => p.photonView != null && p.photonView.ViewID == viewID);

    public static LayerMask LayerMaskGetVisionObstruct() => 1 << Game.DefaultLayer;

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;

    /// <summary>
    /// Both methods only record and print the text in this stub. The emoji, size, colours and time
    /// are ignored, although the game uses them to show the message on screen.
    /// </summary>
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) => Show(message);
    public static void UIFocusText(string message, Color colorMain, Color colorFlash, float time = 3f) => Show(message);
    private static void Show(string message)
    {
        Messages.Add(message);
        Console.WriteLine("[Screen] " + message);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

    public string playerName;
    public string steamID;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public Transform playerTransform;
    private bool deadSet;

    public bool IsDead => deadSet;

    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);

    public void ChatMessageSend(string _message, string _extra)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ChatMessageSendRPC), RpcTarget.All, _message);
        else ChatMessageSendRPC(_message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string _message)
    {
        Console.WriteLine($"[Chat] {playerName}: {_message}");
    }

    public void PlayerDeath()
    {
        if (deadSet) return;
        deadSet = true;
        Console.WriteLine($"[Game] {playerName} died.");
    }

    internal void Revive()
    {
        deadSet = false;
        playerHealth.Heal();
    }
}

public class PlayerHealth : MonoBehaviour
{
    private int health = 100;
    private int maxHealth = 100;

    public int Current => health;
    public int Max => maxHealth;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtEffect)
    {
        health = Math.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().PlayerDeath();
    }

    internal void Heal() => health = maxHealth;
}

public class PhysGrabber : MonoBehaviour
{
    public float grabStrength = 1f;
    private float _strengthOverride, _strengthTimer;
    private PhysGrabObject _held;
    private int _blockedView;
    private float _blockedUntil;

    public float Strength => _strengthTimer > 0f ? _strengthOverride : grabStrength;
    public PhysGrabObject Held => _held;

    public void OverrideGrabStrength(float strength, float time = 0.1f)
    {
        _strengthOverride = strength;
        _strengthTimer = time;
    }

    // Lets go of that object and may not take it again for a while.
    public void OverrideGrabRelease(int photonViewId, float time)
    {
        _blockedView = photonViewId;
        _blockedUntil = Time.time + time;
        if (_held != null && ViewOf(_held) == photonViewId) Release();
    }

    public bool Grab(PhysGrabObject target)
    {
        if (ViewOf(target) == _blockedView && Time.time < _blockedUntil) return false;
        Release();
        _held = target;
        target.grabbed = target.grabbedLocal = true;
        return true;
    }

    public void Release()
    {
        if (_held == null) return;
        _held.grabbed = _held.grabbedLocal = false;
        Console.WriteLine($"[Game] {GetComponent<PlayerAvatar>().playerName} let go of {_held.name}.");
        _held = null;
    }

    private static int ViewOf(PhysGrabObject o) => o.GetComponent<PhotonView>() is PhotonView v ? v.ViewID : -1;

    private void Update()
    {
        _strengthTimer -= Time.deltaTime;
        if (_held == null) return;
        var eye = transform.position + Vector3.up * 1.5f;
        _held.transform.position = eye + transform.forward;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public bool grabbedLocal;

    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
}

public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { }
public class PhysGrabObjectSphereCollider : MonoBehaviour { }
public class PowerCrystal : MonoBehaviour { }
public class ItemVolume : MonoBehaviour { }
public class MapCustom : MonoBehaviour
{
    public Color color = Color.white;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public int maxAmountInShop = 2;
    public bool maxPurchase;
    public int maxPurchaseAmount;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

public class ItemEquippable : MonoBehaviour
{
    private enum ItemState { Idle, Equipping, Equipped, Unequipping }

    public LayerMask ObstructionLayers;
    public Sprite ItemIcon;
    private ItemState currentState;

    public bool IsEquipped => currentState == ItemState.Equipped;

    // Puts the item into the first free inventory spot of the player who asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID);
        var free = Inventory.instance.spots.FirstOrDefault(s => s.CurrentItem == null);
        if (player == null || free == null || IsEquipped) return;
        if (player.physGrabber.Held == GetComponent<PhysGrabObject>()) player.physGrabber.Release();
        currentState = ItemState.Equipped;
        transform.position = player.transform.position;
        transform.localScale = Vector3.one * 0.01f;
        free.CurrentItem = this;
        free.UpdateUI();
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public readonly List<InventorySpot> spots = new List<InventorySpot>();
}

public class InventorySpot : MonoBehaviour
{
    private Image inventoryIcon;
    public ItemEquippable CurrentItem { get; internal set; }
    public Image Icon => inventoryIcon;

    private void Awake() => inventoryIcon = gameObject.AddComponent<Image>();

    // The icon comes from the item's attributes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        var attributes = CurrentItem != null ? CurrentItem.GetComponent<ItemAttributes>() : null;
        inventoryIcon.sprite = attributes != null ? attributes.icon : null;
        inventoryIcon.enabled = inventoryIcon.sprite != null;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    private Enemy Enemy;
    private float despawnedTimer;

    public Enemy Body => Enemy;
    public bool Despawned => !Enemy.gameObject.activeSelf;

    internal void Set(Enemy enemy) => Enemy = enemy;

    public void Despawn()
    {
        Enemy.gameObject.SetActive(false);
        despawnedTimer = 60f;
        Console.WriteLine($"[Game] {enemyName} despawned.");
    }

    public void DespawnedTimerSet(float time, bool min)
    {
        despawnedTimer = min ? Math.Max(despawnedTimer, time) : time;
    }

    private void Update()
    {
        if (!Despawned) return;
        despawnedTimer -= Time.deltaTime;
        if (despawnedTimer > 0f) return;
        Enemy.HealthRef.healthCurrent = Enemy.HealthRef.health;
        Enemy.gameObject.SetActive(true);
        Console.WriteLine($"[Game] {enemyName} came back.");
    }
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    private EnemyHealth Health;
    internal EnemyHealth HealthRef => Health;
    internal void Set(EnemyHealth health) => Health = health;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 1000;
    public int healthCurrent = 1000;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (healthCurrent <= 0) return;
        healthCurrent = Math.Max(0, healthCurrent - _damage);
        var parent = GetComponentInParent<EnemyParent>(true);
        if (healthCurrent == 0 && parent != null)
        {
            Console.WriteLine($"[Game] {parent.enemyName} died.");
            parent.Despawn();
        }
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0 };
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemSecretShopType, List<Item>>();

    private void Awake() => instance = this;

    // Every item the game knows is a candidate for the shop, sorted by kind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemConsumables.Clear();
        potentialItemUpgrades.Clear();
        potentialItemHealthPacks.Clear();
        potentialSecretItems.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.itemSecretShopType != SemiFunc.itemSecretShopType.none)
            {
                if (!potentialSecretItems.TryGetValue(item.itemSecretShopType, out var list))
                    potentialSecretItems[item.itemSecretShopType] = list = new List<Item>();
                list.Add(item);
            }
            else if (item.itemType == SemiFunc.itemType.item_upgrade) potentialItemUpgrades.Add(item);
            else if (item.itemType == SemiFunc.itemType.healthPack) potentialItemHealthPacks.Add(item);
            else if (item.itemType == SemiFunc.itemType.power_crystal || item.itemType == SemiFunc.itemType.grenade) potentialItemConsumables.Add(item);
            else potentialItems.Add(item);
        }
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone()
    {
        Generated = true;
        Console.WriteLine($"[Game] {SceneManager.activeScene} generated.");
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    private void Awake() => instance = this;
}

public class TruckScreenText : MonoBehaviour { }
public class TruckDoor : MonoBehaviour { }
public class TruckHealer : MonoBehaviour { }

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
}

// The game's own start-up and level making, which the host drives.
public static class Game
{
    public const int DefaultLayer = 0, PhysGrabObjectLayer = 16;
    private static Material _material;
    private static GameObject _camera;

    public static void Boot()
    {
        _material = new Material("Game Item", "_BaseTexture", "_BaseColor", "_MetallicTexture", "_SmoothnessTexture", "_Metallic",
            "_Smoothness", "_NormalTexture", "_NormalStrength", "_TilingX", "_TilingY", "_OffsetX", "_OffsetY", "_EmissionTexture",
            "_EmissionColor", "_FresnelColor", "_FresnelEmissionColor");
        StatsManager.instance = Kept("Stats Manager").AddComponent<StatsManager>();
        AudioManager.instance = Kept("Audio Manager").AddComponent<AudioManager>();
        Inventory.instance = Kept("Inventory").AddComponent<Inventory>();
        for (int i = 0; i < 3; i++)
        {
            var spot = new GameObject($"Inventory Spot {i + 1}");
            spot.transform.SetParent(Inventory.instance.transform, false);
            Inventory.instance.spots.Add(spot.AddComponent<InventorySpot>());
        }

        // Prefabs sit under an inactive root, so they never wake up.
        var prefabs = Kept("Game Prefabs");
        prefabs.SetActive(false);
        var crystal = Prefab(prefabs, "Item Power Crystal", new Vector3(0.25f, 0.4f, 0.25f), true);
        Attributes(crystal, "Power Crystal", SemiFunc.itemType.power_crystal);
        crystal.AddComponent<PowerCrystal>();
        crystal.AddComponent<MapCustom>();
        Resources.Add("Items/Item Power Crystal", crystal);

        var sword = Prefab(prefabs, "Item Melee Sword", new Vector3(0.1f, 0.1f, 1f), false);
        sword.transform.Find("Mesh").name = "Mesh Healthy";
        Attributes(sword, "Melee Sword", SemiFunc.itemType.melee);
        sword.AddComponent<ItemEquippable>().ObstructionLayers = 1 << DefaultLayer;
        Part(sword, "ItemEquipCube", Vector3.one * 0.2f);
        Resources.Add("Items/Item Melee Sword", sword);

        Resources.Add("Valuables/02 Small/Valuable Manor Vase Small", Prefab(prefabs, "Valuable Manor Vase Small", new Vector3(0.2f, 0.35f, 0.2f), true));

        foreach (var (name, type) in new[] { ("Health Pack Small", SemiFunc.itemType.healthPack), ("Grenade Explosive", SemiFunc.itemType.grenade),
                                             ("Upgrade Player Health", SemiFunc.itemType.item_upgrade) })
            Register(new Item { name = "Item " + name, itemName = name, itemType = type });

        _camera = Kept("Main Camera");
        _camera.tag = "MainCamera";
        _camera.AddComponent<Camera>();
        PlayAs(AddPlayer("Player", Vector3.zero));
    }

    private static GameObject Kept(string name)
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    private static GameObject Prefab(GameObject holder, string name, Vector3 size, bool collider)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.layer = PhysGrabObjectLayer;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        Part(go, "Mesh", size);
        if (collider)
        {
            var c = new GameObject("Collider") { layer = PhysGrabObjectLayer };
            c.transform.SetParent(go.transform, false);
            c.transform.localScale = size;
            c.AddComponent<BoxCollider>().sharedMaterial = new PhysicsMaterial { name = "Phys Object" };
            c.AddComponent<PhysGrabObjectCollider>();
            c.AddComponent<PhysGrabObjectBoxCollider>();
        }
        return go;
    }

    private static void Part(GameObject parent, string name, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = Box(size);
        go.AddComponent<MeshRenderer>().sharedMaterial = _material;
    }

    private static Mesh Box(Vector3 size)
    {
        var h = size * 0.5f;
        var verts = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            verts.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        var mesh = new Mesh { name = "Box" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Attributes(GameObject prefab, string name, SemiFunc.itemType type)
    {
        var item = new Item { name = "Item " + name, itemName = name, itemType = type };
        var attributes = prefab.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.icon = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
        attributes.icon.name = name + " Icon";
        Register(item);
    }

    private static void Register(Item item) => StatsManager.instance.itemDictionary[item.name] = item;

    public static PlayerAvatar AddPlayer(string name, Vector3 position)
    {
        var go = Kept("Player " + name);
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        // Another player's view belongs to another actor.
        view.Owner = PlayerAvatar.All.Count == 0 ? 0 : PhotonNetwork.HostActor + 1 + PlayerAvatar.All.Count;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.steamID = "7656119" + (PlayerAvatar.All.Count).ToString("D10");
        avatar.photonView = view;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.playerTransform = go.transform;
        StatsManager.instance.playerUpgradeStrength[avatar.steamID] = 0;
        return avatar;
    }

    // This client plays that player from now on: the camera and the view's ownership move to it.
    public static void PlayAs(PlayerAvatar avatar)
    {
        var old = PlayerAvatar.instance;
        if (old != null && old != avatar)
        {
            old.physGrabber.Release();
            (old.photonView.Owner, avatar.photonView.Owner) = (avatar.photonView.Owner, 0);
        }
        PlayerAvatar.instance = avatar;
        _camera.transform.SetParent(avatar.transform, false);
        _camera.transform.localPosition = Vector3.up * 1.5f;
        _camera.transform.localRotation = Quaternion.identity;
    }

    // A level: the truck (three walls and its back open onto the level; no walls with open) and the level beyond.
    public static void Level(bool open)
    {
        SceneManager.LoadScene("Level");
        Wall("Truck Floor", new Vector3(0f, -0.1f, 0f), new Vector3(4.4f, 0.2f, 6.4f));
        if (!open)
        {
            Wall("Truck Wall Left", new Vector3(-2.1f, 1.5f, 0f), new Vector3(0.2f, 3f, 6.4f));
            Wall("Truck Wall Right", new Vector3(2.1f, 1.5f, 0f), new Vector3(0.2f, 3f, 6.4f));
            Wall("Truck Wall Front", new Vector3(0f, 1.5f, -3.1f), new Vector3(4.4f, 3f, 0.2f));
        }
        Wall("Level Floor", new Vector3(0f, -0.1f, 24f), new Vector3(30f, 0.2f, 40f));
        Wall("Level Wall", new Vector3(0f, 2f, 44.1f), new Vector3(30f, 4f, 0.2f));
        new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var points = new List<(Vector3, bool)> { (new Vector3(0f, 0f, -1.5f), true), (new Vector3(0f, 0f, 1.5f), true) };
        for (int i = 0; i < 10; i++) points.Add((new Vector3(-12f + (i % 5) * 6f, 0f, 12f + (i / 5) * 16f), false));
        foreach (var (at, inTruck) in points)
        {
            var p = new GameObject("Level Point").AddComponent<LevelPoint>();
            p.transform.position = at;
            p.inStartRoom = inTruck;
            generator.LevelPathPoints.Add(p);
        }
        PlacePlayers();
        generator.GenerateDone();
    }

    // The shop: no truck and no level points; the shop sorts its candidate items.
    public static void Shop()
    {
        SceneManager.LoadScene("Shop");
        Wall("Shop Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 10f));
        new GameObject("Shop Manager").AddComponent<ShopManager>().GetAllItemsFromStatsManager();
        PlacePlayers();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().GenerateDone();
    }

    private static GameObject Wall(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = DefaultLayer };
        go.transform.position = center;
        go.transform.localScale = size;
        go.AddComponent<BoxCollider>();
        return go;
    }

    // Everyone starts the level alive, side by side in the truck, looking out of its back.
    private static void PlacePlayers()
    {
        var all = SemiFunc.PlayerGetAll();
        for (int i = 0; i < all.Count; i++)
        {
            all[i].Revive();
            all[i].transform.SetPositionAndRotation(new Vector3(new[] { 0f, 1.2f, -1.2f }[i % 3], 0f, -(i / 3) * 1.2f), Quaternion.identity);
        }
    }

    public static EnemyParent AddEnemy(string name, Vector3 position)
    {
        var root = new GameObject("Enemy " + name);
        root.transform.position = position;
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        var body = new GameObject("Enemy");
        body.transform.SetParent(root.transform, false);
        body.AddComponent<PhotonView>();
        var enemy = body.AddComponent<Enemy>();
        enemy.Set(body.AddComponent<EnemyHealth>());
        enemy.CenterTransform = new GameObject("Center").transform;
        enemy.CenterTransform.SetParent(body.transform, false);
        enemy.CenterTransform.localPosition = Vector3.up;
        parent.Set(enemy);
        EnemyDirector.instance.enemiesSpawned.Add(parent);
        return parent;
    }
}

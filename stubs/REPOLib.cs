// Stand-in for REPOLib: registering items and network prefabs, and spawning them. A registered item joins
// the game's item list (StatsManager.itemDictionary), where the shop finds its candidates.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "REPOLib";
    }
}

// The plug-in names it without a namespace.
public class PrefabRef
{
    public string PrefabId { get; internal set; }
    public GameObject Prefab { get; internal set; }
}

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static PrefabRef RegisterNetworkPrefab(GameObject prefab) => new PrefabRef { PrefabId = prefab.name, Prefab = prefab };

        // Only the host (or a single player) spawns network objects.
        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefabRef?.Prefab == null) return null;
            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            {
                Console.WriteLine($"[REPOLib] Only the host can spawn {prefabRef.PrefabId}.");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefabRef.Prefab, position, rotation);
            var view = go.GetComponent<PhotonView>();
            if (view != null) view.InstantiationData = data;
            return go;
        }
    }

    public static class Items
    {
        private static readonly Dictionary<Item, PrefabRef> Registered = new Dictionary<Item, PrefabRef>();

        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            var prefabRef = NetworkPrefabs.RegisterNetworkPrefab(itemAttributes.gameObject);
            Registered[itemAttributes.item] = prefabRef;
            StatsManager.instance.itemDictionary[itemAttributes.item.name] = itemAttributes.item;
            return prefabRef;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
            item != null && Registered.TryGetValue(item, out var prefabRef) ? NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation) : null;
    }
}

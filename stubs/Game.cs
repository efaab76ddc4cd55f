// Stand-in for the game's own classes (global namespace and Zorro.Core): the player, the inventory and held items,
// the item database, the video camera with its film and its auto-recording when put down, and the recordings
// handler, with the members the plug-in calls. Lobby is the host's side: it sets up a scene to play in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T instance;
        public static T Instance { get => instance ?? (instance = CreateInstance<T>()); internal set => instance = value; }
    }
}

public class RetrievableSingleton<T> : MonoBehaviour where T : RetrievableSingleton<T>
{
    public static T Instance { get; private set; }
    protected virtual void Awake() => Instance = (T)this;
}

public class Item : ScriptableObject
{
    public string displayName;
    public GameObject itemObject;
    public int price;
    public bool purchasable;
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public readonly List<Item> Objects = new List<Item>();
    public void AddRuntimeEntry(Item item) => Objects.Add(item);
}

public class ItemInstanceData
{
    public Guid m_guid;
    public ItemInstanceData(Guid guid) { m_guid = guid; }
}

public class ItemDescriptor
{
    public Item item;
    public ItemInstanceData data;
    public ItemDescriptor(Item item, ItemInstanceData data) { this.item = item; this.data = data; }
}

public class InventorySlot
{
    public int SlotID { get; }
    public ItemDescriptor ItemInSlot { get; internal set; } // null when empty
    public InventorySlot(int slotID) { SlotID = slotID; }
    public void Clear() => ItemInSlot = null;
}

public class PlayerInventory : MonoBehaviour
{
    public InventorySlot[] slots = Enumerable.Range(0, 3).Select(i => new InventorySlot(i)).ToArray();

    public bool TryAddItem(ItemDescriptor item, out InventorySlot slot)
    {
        slot = slots.FirstOrDefault(s => s.ItemInSlot == null);
        if (slot != null) slot.ItemInSlot = item;
        return slot != null;
    }

    public bool TryGetSlot(int slotID, out InventorySlot slot)
    {
        slot = slotID >= 0 && slotID < slots.Length ? slots[slotID] : null;
        return slot != null;
    }
}

public class PlayerRefs { public PhotonView view; }
public class PlayerData { public int selectedItemSlot = -1; }

// The item in the selected slot is held: a copy of its itemObject, made when it is selected and destroyed when
// the slot is cleared or another one is selected.
public class Player : MonoBehaviour
{
    public static Player localPlayer;
    public PlayerRefs refs = new PlayerRefs();
    public PlayerData data = new PlayerData();
    private ItemDescriptor held;
    private GameObject heldObject;

    private void Awake() { localPlayer = this; refs.view = GetComponent<PhotonView>(); }

    public bool TryGetInventory(out PlayerInventory inventory)
    {
        inventory = GetComponent<PlayerInventory>();
        return inventory != null;
    }

    private void Update()
    {
        var want = TryGetInventory(out var inv) && inv.TryGetSlot(data.selectedItemSlot, out var slot) ? slot.ItemInSlot : null;
        if (want == held) return;
        if (heldObject != null) Destroy(heldObject);
        held = want;
        heldObject = null;
        if (want?.item?.itemObject == null) return;
        heldObject = Instantiate(want.item.itemObject);
        heldObject.transform.position = MainCamera.instance.transform.TransformPoint(0.3f, -0.3f, 0.5f);
        var instance = heldObject.GetComponent<ItemInstance>();
        if (instance != null) instance.isHeld = instance.isHeldByMe = instance.isSimulatedByMe = true;
        foreach (var b in heldObject.GetComponents<ItemInstanceBehaviour>()) b.ConfigItem(want.data, refs.view);
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;
}

public static class GlobalInputHandler
{
    // Nothing in this stand-in takes the input away (no chat, no pause menu).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanTakeInput() => true;
}

public class ItemInstance : MonoBehaviour
{
    public bool isHeld, isHeldByMe, isSimulatedByMe;
}

public abstract class ItemInstanceBehaviour : MonoBehaviour
{
    private ItemInstance Instance => GetComponent<ItemInstance>();
    public bool isHeld => Instance != null && Instance.isHeld;
    public bool isHeldByMe => Instance != null && Instance.isHeldByMe;
    public bool isSimulatedByMe => Instance != null && Instance.isSimulatedByMe;
    public abstract void ConfigItem(ItemInstanceData data, PhotonView playerView);
}

public class VideoInfoEntry
{
    public bool isRecording;
    public float timeLeft; // seconds of film
    public int version;    // raised by SetDirty, so the change is sent to the other players
    public void SetDirty() => version++;
}

// Records while its entry says so, using up film; stops when the film runs out.
public class VideoCamera : ItemInstanceBehaviour
{
    private ItemInstanceData m_instanceData;
    private VideoInfoEntry m_recorderInfoEntry;

    public bool recording => m_recorderInfoEntry != null && m_recorderInfoEntry.isRecording;
    public bool HasFilmLeft => m_recorderInfoEntry != null && m_recorderInfoEntry.timeLeft > 0f;

    public override void ConfigItem(ItemInstanceData data, PhotonView playerView)
    {
        m_instanceData = data;
        m_recorderInfoEntry = RetrievableSingleton<RecordingsHandler>.Instance.EntryFor(data);
    }

    private void Update()
    {
        if (!recording) return;
        m_recorderInfoEntry.timeLeft = Mathf.Max(0f, m_recorderInfoEntry.timeLeft - Time.deltaTime);
        if (m_recorderInfoEntry.timeLeft <= 0f) RetrievableSingleton<RecordingsHandler>.Instance.StopRecording(m_instanceData);
    }

    // A camera put down starts this: after a short wait it records about 4 seconds by itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator RestartRecordingDelayed()
    {
        yield return new WaitForSeconds(0.5f);
        var handler = RetrievableSingleton<RecordingsHandler>.Instance;
        handler.StartRecording(m_instanceData, null);
        yield return new WaitForSeconds(4f);
        handler.StopRecording(m_instanceData);
    }

    // The host's side.
    internal void PutDown() => StartCoroutine(RestartRecordingDelayed());
    public Guid Guid => m_instanceData.m_guid;
    public float FilmLeft => m_recorderInfoEntry.timeLeft;
}

public class RecordingsHandler : RetrievableSingleton<RecordingsHandler>
{
    private readonly Dictionary<Guid, VideoInfoEntry> entries = new Dictionary<Guid, VideoInfoEntry>();

    internal VideoInfoEntry EntryFor(ItemInstanceData data)
    {
        if (!entries.TryGetValue(data.m_guid, out var e)) entries[data.m_guid] = e = new VideoInfoEntry();
        return e;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRecording(ItemInstanceData data, PhotonView playerView)
    {
        var e = EntryFor(data);
        if (e.isRecording || e.timeLeft <= 0f) return;
        e.isRecording = true;
        e.SetDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopRecording(ItemInstanceData data)
    {
        var e = EntryFor(data);
        if (!e.isRecording) return;
        e.isRecording = false;
        e.SetDirty();
    }
}

// The host's side: a lobby with a floor, the local player and its view, the main camera, the recordings handler
// and the Photon room; cameras put down and items bought.
public static class Lobby
{
    public static void Setup(bool master)
    {
        Engine.Reset();
        PhotonNetwork.Reset();
        SingletonAsset<ItemDatabase>.Instance = null;
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Floor";
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.transform.localScale = new Vector3(100f, 1f, 100f);
        PhotonNetwork.JoinRoom(master ? PhotonNetwork.MasterActorNumber : 2);
        new GameObject("RecordingsHandler").AddComponent<RecordingsHandler>();
        var player = new GameObject("Player");
        player.AddComponent<PhotonView>().OwnerActorNr = PhotonNetwork.LocalActorNumber;
        player.AddComponent<PlayerInventory>();
        player.AddComponent<Player>();
        new GameObject("MainCamera").AddComponent<MainCamera>();
        Look(new Vector3(0f, 1.6f, 0f), 0f, 0f);
    }

    // Pitch down is positive, as in Unity.
    public static void Look(Vector3 position, float yaw, float pitch)
        => MainCamera.instance.transform.SetPositionAndRotation(position, Quaternion.Euler(pitch, yaw, 0f));

    // A camera dropped there by a player, with this much film.
    public static VideoCamera PutCamera(Vector3 position, float film)
    {
        var go = new GameObject("VideoCamera");
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.3f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ItemInstance>();
        var cam = go.AddComponent<VideoCamera>();
        var data = new ItemInstanceData(Guid.NewGuid());
        RetrievableSingleton<RecordingsHandler>.Instance.EntryFor(data).timeLeft = film;
        cam.ConfigItem(data, null);
        cam.PutDown();
        return cam;
    }

    // What buying it in the shop does: the item goes into the inventory and its slot is selected.
    public static bool Give(string displayName)
    {
        var item = SingletonAsset<ItemDatabase>.Instance.Objects.FirstOrDefault(i => i.displayName == displayName);
        if (item == null || !Player.localPlayer.TryGetInventory(out var inv)
            || !inv.TryAddItem(new ItemDescriptor(item, new ItemInstanceData(Guid.NewGuid())), out var slot)) return false;
        Player.localPlayer.data.selectedItemSlot = slot.SlotID;
        return true;
    }
}

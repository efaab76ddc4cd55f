using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

// The tripod as a shop item: planted by holding the primary button (see TripodItemBehaviour), given back when a
// tripod is removed, and adjusted with a modifier key + the scroll wheel.
[BepInPlugin("com.example.cwmod.item", "CWMod Tripod Item", "0.7.1")]
public class TripodItemPlugin : BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;

    private static ConfigEntry<bool> itemMode;
    private static Item tripodItem;

    internal static bool ItemModeActive => tripodItem != null;
    internal const float PlaceSeconds = 1f;             // hold time to plant
    internal static string HeightModName => "Shift";
    internal static string TiltModName => "Ctrl";

    // --- Modifier + scroll ---
    private const float HeightStep = 0.05f, TiltStep = 5f;    // per notch of the wheel
    private const float ViewRange = 4f, ViewAngle = 25f;

    void Awake()
    {
        Log = Logger;
        itemMode = Config.Bind("Item", "ItemMode", true, "Sells the tripod in the shop as an item, planted by holding the primary button (false: the spawn key places tripods instead)");
        if (itemMode.Value) RegisterItem();
    }

    // The template stays under the templates root, disabled; the game enables the copies it makes (see TripodItemBehaviour.Awake).
    private static void RegisterItem()
    {
        var root = new GameObject("CWMod_ItemTemplates");
        DontDestroyOnLoad(root);
        var template = new GameObject("CWMod_TripodItem");
        template.transform.SetParent(root.transform, false);
        template.AddComponent<ItemInstance>().enabled = false;
        template.AddComponent<TripodItemBehaviour>().enabled = false;

        var item = ScriptableObject.CreateInstance<Item>();
        item.displayName = "Tripod";
        item.itemObject = template;
        item.purchasable = true;
        item.price = 50;
        SingletonAsset<ItemDatabase>.Instance.AddRuntimeEntry(item);
        tripodItem = item;
        Log.LogInfo("[Item] Tripod item registered.");
    }

    internal static bool IsClickHeld() => Input.GetKey(KeyCode.Mouse0);

    // The hold completed: plant a tripod and use up the held item, or keep it when nothing was placed.
    internal static void UseHeldItem(TripodItemBehaviour b)
    {
        if (!TripodPlugin.PlaceFromItem()) return;
        var player = Player.localPlayer;
        if (player.TryGetInventory(out var inventory) && inventory.TryGetSlot(player.data.selectedItemSlot, out var slot))
            slot.Clear();
        Log.LogInfo("[Item] Tripod planted.");
    }

    internal static void GiveItemBack()
    {
        if (!ItemModeActive || Player.localPlayer == null || !Player.localPlayer.TryGetInventory(out var inventory)) return;
        if (inventory.TryAddItem(new ItemDescriptor(tripodItem, new ItemInstanceData(System.Guid.NewGuid())), out var slot))
            Log.LogInfo("[Item] Tripod given back, slot " + slot.SlotID + ".");
    }

    // ---------------- Modifier + scroll ----------------
    void Update()
    {
        if (!PhotonNetwork.InRoom || Player.localPlayer == null || MainCamera.instance == null) return;
        if (!GlobalInputHandler.CanTakeInput() || TripodPlugin.MenuOpen) return;
        float notches = Input.mouseScrollDelta.y;
        if (notches == 0f) return;
        bool height = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool tilt = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (!height && !tilt) return;

        string id = TripodPlugin.FindStandInView(ViewRange, ViewAngle);
        if (id == null || !TripodPlugin.GetStandPose(id, out float h, out float t)) return;
        float nh = height ? TripodPlugin.ClampHeight(h + notches * HeightStep) : h;
        float nt = tilt ? TripodPlugin.ClampTilt(t + notches * TiltStep) : t;
        if (Mathf.Approximately(nh, h) && Mathf.Approximately(nt, t)) return;
        TripodPlugin.SendAdjust(id, nh, nt);
    }
}

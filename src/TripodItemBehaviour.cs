/*
 * Plants a tripod by hand-held hold-to-place. Every frame, Update positions a translucent
 * tripod-shaped preview at the place point and accumulates hold time while the button is held and
 * placing is possible. When the hold time reaches PlaceSeconds, Update calls UseHeldItem and then
 * requires a button release before another hold can start. OnGUI draws the progress ring from the
 * same holdTime, drawing it full and red when placing is not possible. The preview and its
 * material are created on first need and destroyed when the behaviour is disabled or destroyed.
 */
using Photon.Pun;
using UnityEngine;

// Bare-hand camera tripod. Hold primary button to plant.
public class TripodItemBehaviour : ItemInstanceBehaviour
{
    private float holdTime;
    /// <summary>
    /// Set after a placement. While true, holding does nothing until the button is released.
    /// </summary>
    private bool needRelease;

    // Semi-transparent preview shown where the tripod will be placed, so the
    // player can see where the press will land before committing.
    private GameObject ghost;
    private Material ghostMat;

    /// <summary>
    /// Any other copy enables its ItemInstance and itself.
    /// </summary>
    private void Awake()
    {
        // Leave the template copies kept under the templates root alone.
        if (transform.parent != null && transform.parent.name == "CWMod_ItemTemplates")
            return;

        // Make sure the ItemInstance and this behaviour are enabled.
        var inst = GetComponent<ItemInstance>();
        if (inst != null) inst.enabled = true;
        enabled = true;
    }

    public override void ConfigItem(ItemInstanceData data, PhotonView playerView)
    {
        TripodItemPlugin.Log.LogInfo($"[Item] ConfigItem: isHeld={isHeld} heldByMe={isHeldByMe} simulatedByMe={isSimulatedByMe}");
    }

    private void OnDisable()
    {
        DestroyGhost();
    }

    private void OnDestroy()
    {
        DestroyGhost();
    }

    private static bool CanPlaceHere()
    {
        return TripodPlugin.TryGetPlacePoint(out _);
    }

    /// <summary>
    /// The preview and its runtime material belong to this behaviour alone. The fields are nulled
    /// so the next UpdateGhost rebuilds the preview.
    /// </summary>
    private void DestroyGhost()
    {
        if (ghost != null) Destroy(ghost);
        ghost = null;
        if (ghostMat != null) Destroy(ghostMat);
        ghostMat = null;
    }

    /// <summary>
    /// Tries shaders in a fixed order. Queue 3000 is Unity's transparent queue. A null result
    /// disables the preview entirely.
    /// </summary>
    private static Material MakeGhostMat()
    {
        var sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("UI/Default");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Standard");
        if (sh == null) return null;
        return new Material(sh) { renderQueue = 3000 };
    }

    /// <summary>
    /// The Unity cylinder is 2 units tall along Y, so a Y scale of half the length spans exactly
    /// from a to b. The cylinder's collider is removed so the preview has no physical presence.
    /// </summary>
    private static void GhostLeg(Transform parent, Vector3 a, Vector3 b, float thick, Material m)
    {
        var seg = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        var col = seg.GetComponent<Collider>();
        if (col != null) Destroy(col);
        seg.transform.SetParent(parent, false);
        Vector3 d = b - a;
        seg.transform.localPosition = (a + b) * 0.5f;
        seg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
        seg.transform.localScale = new Vector3(thick, d.magnitude * 0.5f, thick);
        var r = seg.GetComponent<Renderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    private static void GhostBox(Transform parent, Vector3 pos, Vector3 scale, Material m)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var col = box.GetComponent<Collider>();
        if (col != null) Destroy(col);
        box.transform.SetParent(parent, false);
        box.transform.localPosition = pos;
        box.transform.localScale = scale;
        var r = box.GetComponent<Renderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    private void BuildGhost()
    {
        ghostMat = MakeGhostMat();
        if (ghostMat == null) return; // no usable shader -> skip ghost

        ghost = new GameObject("CWMod_TripodGhost");
        var root = ghost.transform;
        float legLength = 1.2f;
        Vector3 apex = new Vector3(0f, legLength, 0f);

        for (int i = 0; i < 3; i++)
        {
            // Feet lie 120° apart on a 0.5 m radius. The first foot, at 90°, sits at (0, 0.02,
            // 0.5), and the others at 210° and 330°. All legs meet at the 1.2 m apex.
            float ang = (90f + i * 120f) * Mathf.Deg2Rad;
            Vector3 foot = new Vector3(Mathf.Cos(ang) * 0.5f, 0.02f, Mathf.Sin(ang) * 0.5f);
            GhostLeg(root, foot, apex, 0.04f, ghostMat);
        }

        // A flat plate on the apex, with a taller block on top standing in for the camera.
        GhostBox(root, apex + new Vector3(0f, 0.03f, 0f), new Vector3(0.18f, 0.06f, 0.18f), ghostMat);
        GhostBox(root, apex + new Vector3(0f, 0.12f, 0f), new Vector3(0.16f, 0.12f, 0.22f), ghostMat);

        // The preview is built hidden. UpdateGhost shows it only once a place point exists.
        ghost.SetActive(false);
    }

    private void UpdateGhost(bool active)
    {
        if (!active)
        {
            if (ghost != null && ghost.activeSelf) ghost.SetActive(false);
            return;
        }

        if (!TripodPlugin.TryGetPlacePoint(out var hit))
        {
            if (ghost != null && ghost.activeSelf) ghost.SetActive(false);
            return;
        }

        if (ghost == null)
        {
            BuildGhost();
            if (ghost == null) return; // shader/material unavailable
        }

        var cam = MainCamera.instance.transform;
        ghost.transform.position = hit.point;

        // Yaw-only rotation: the ghost stays upright and faces the camera's heading.
        ghost.transform.rotation = Quaternion.Euler(0f, cam.eulerAngles.y, 0f);

        // The ghost grows more opaque as the hold progresses.
        float p = Mathf.Clamp01(holdTime / TripodItemPlugin.PlaceSeconds);
        // Opacity rises with the hold, from 0.3 to 0.65. Halfway through the hold, p = 0.5 gives
        // 0.475.
        Color c = new Color(0.25f, 1f, 0.45f, Mathf.Lerp(0.3f, 0.65f, p));
        if (ghostMat != null)
        {
            ghostMat.color = c;
            // The colour is also written to _BaseColor for shaders that read that property instead
            // of the main colour.
            if (ghostMat.HasProperty("_BaseColor")) ghostMat.SetColor("_BaseColor", c);
        }

        if (!ghost.activeSelf) ghost.SetActive(true);
    }

    private void Update()
    {
        bool heldByMeNow = isHeldByMe && Player.localPlayer != null && MainCamera.instance != null;
        // Runs before the input checks so the preview keeps tracking even while input is blocked.
        UpdateGhost(heldByMeNow);

        if (!heldByMeNow || !GlobalInputHandler.CanTakeInput())
        {
            holdTime = 0f;
            return;
        }

        // Releasing the button is the only thing that clears needRelease.
        if (!TripodItemPlugin.IsClickHeld())
        {
            holdTime = 0f;
            needRelease = false;
            return;
        }

        if (needRelease) return;

        // Aiming where no place point exists restarts the hold from zero, rather than pausing it.
        if (!CanPlaceHere())
        {
            holdTime = 0f;
            return;
        }

        // Unscaled time keeps the hold duration independent of Time.timeScale.
        holdTime += Time.unscaledDeltaTime;
        if (holdTime >= TripodItemPlugin.PlaceSeconds)
        {
            holdTime = 0f;
            needRelease = true;
            TripodItemPlugin.UseHeldItem(this);
        }
    }

    private void OnGUI()
    {
        // After a placement, the ring stays hidden until the button is released.
        if (!isHeldByMe || needRelease) return;
        if (!TripodItemPlugin.IsClickHeld()) return;
        if (Player.localPlayer == null || MainCamera.instance == null) return;

        bool place = CanPlaceHere();
        Vector2 c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        float p = Mathf.Clamp01(holdTime / TripodItemPlugin.PlaceSeconds);
        Color on = place ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 0.25f, 0.25f, 1f);
        Color off = place ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 0.25f, 0.25f, 0.45f);
        // When placing is not possible, the ring is drawn full in red rather than showing the hold
        // progress.
        RingUI.Draw(c, place ? p : 1f, on, off, 15f, 0);
    }
}

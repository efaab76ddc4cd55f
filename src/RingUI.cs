/*
 * Draws a circular progress ring at a screen point using two textures that share one 96-pixel ring
 * mask. The track texture is built once. The arc texture is rebuilt only when progress changes
 * noticeably or reaches 1. Draw tints both textures through GUI.color, so one white mask serves
 * any colour.
 * KeyCap draws a framed label box sized to its text.
 */
using UnityEngine;

// 2D screen-space ring drawn with GUI.DrawTexture.
internal static class RingUI
{
    private const int TexSize = 96;

    private static Texture2D trackTex;  // full dim ring, alpha set once
    private static Texture2D arcTex;    // clockwise progress arc, rebuilt on change
    /// <summary>
    /// Per-pixel coverage of the ring band, from 0 to 1. It is filled by Ensure and reused for both
    /// textures.
    /// </summary>
    private static float[] ringAlpha;
    /// <summary>
    /// Per-pixel angle as a fraction of a full turn, running clockwise from 12 o'clock. UpdateArc
    /// compares it with progress.
    /// </summary>
    private static float[] ringFrac;
    private static Color32[] buffer;
    /// <summary>
    /// Starts at -1 so the first UpdateArc call always rebuilds the arc, whatever the progress.
    /// </summary>
    private static float lastProgress = -1f;

    private static Texture2D MakeTex()
    {
        return new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
    }

    /// <summary>
    /// Builds all arrays and the track texture on the first call only; the check on trackTex makes
    /// later calls return at once.
    /// </summary>
    private static void Ensure()
    {
        if (trackTex != null) return;

        int n = TexSize;
        ringAlpha = new float[n * n];
        ringFrac = new float[n * n];
        buffer = new Color32[n * n];

        float c = n * 0.5f;
        float outer = c - 1.5f;
        float thickness = 8f;
        // With TexSize 96, the centre c is 48, the outer edge is 46.5, and the band is centred at
        // radius 42.5.
        float r = outer - thickness * 0.5f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dx = x + 0.5f - c;
                float dy = y + 0.5f - c;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Anti-aliased band. Alpha is full within 3.5 px of radius r and fades to 0 at 4.5
                // px, so a pixel at distance 44 from the centre gets 4 - 1.5 + 0.5 = 3, clamped to
                // 1.
                ringAlpha[y * n + x] = Mathf.Clamp01(thickness * 0.5f - Mathf.Abs(d - r) + 0.5f);

                // Clockwise from 12 o'clock (texture rows grow upward).
                float a = Mathf.Atan2(dx, dy);
                if (a < 0f) a += Mathf.PI * 2f;
                ringFrac[y * n + x] = a / (Mathf.PI * 2f);
            }
        }

        trackTex = MakeTex();
        arcTex = MakeTex();

        var px = new Color32[n * n];
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32(255, 255, 255, (byte)(ringAlpha[i] * 255f));
        trackTex.SetPixels32(px);
        trackTex.Apply();
    }

    /// <summary>
    /// Lights every pixel whose angle fraction is at most progress. At progress 0.25, that is the
    /// quarter from 12 o'clock to 3 o'clock.
    /// </summary>
    private static void UpdateArc(float progress)
    {
        // Changes under 0.004 skip the per-pixel loop and the texture upload, so a slowly filling
        // ring is not re-uploaded every frame. Reaching 1 always rebuilds, so a full ring has no gap.
        if (Mathf.Abs(progress - lastProgress) < 0.004f && (progress < 1f || lastProgress >= 1f)) return;
        lastProgress = progress;

        for (int i = 0; i < buffer.Length; i++)
        {
            float a = ringFrac[i] <= progress ? ringAlpha[i] : 0f;
            buffer[i] = new Color32(255, 255, 255, (byte)(a * 255f));
        }
        arcTex.SetPixels32(buffer);
        arcTex.Apply();
    }

    /// <summary>
    /// The last parameter is not read. The ring is scaled to a 2·radius square around center.
    /// </summary>
    internal static void Draw(Vector2 center, float progress, Color on, Color off,
        float radius, int unusedResolution)
    {
        // Only draw during the Repaint event.
        if (Event.current.type != EventType.Repaint) return;

        Ensure();
        progress = Mathf.Clamp01(progress);

        var rect = new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f);
        Color prev = GUI.color;

        GUI.color = off;
        GUI.DrawTexture(rect, trackTex);

        // Near-zero progress draws only the track, so no arc rebuild happens.
        if (progress > 0.001f)
        {
            UpdateArc(progress);
            GUI.color = on;
            GUI.DrawTexture(rect, arcTex);
        }

        // Restores the caller's tint so later GUI calls are unaffected.
        GUI.color = prev;
    }

    internal static void KeyCap(Vector2 center, string text)
    {
        // The width is 9 px per character plus 12, with a minimum of 28. For example, "E" gives
        // 21, which rises to 28, and "Space" gives 57.
        float w = Mathf.Max(28f, text.Length * 9f + 12f);
        var rect = new Rect(center.x - w * 0.5f, center.y - 14f, w, 28f);

        Color prev = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.85f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // A dark fill inset by 2 px over the light rectangle leaves a thin light border.
        GUI.color = new Color(0.05f, 0.05f, 0.07f, 0.95f);
        GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f),
            Texture2D.whiteTexture);
        GUI.color = prev;

        var style = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white },
        };
        GUI.Label(rect, text, style);
    }
}

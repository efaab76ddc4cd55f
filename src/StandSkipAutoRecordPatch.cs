/*
 * A Harmony prefix decides from the camera's position whether the original coroutine method runs.
 * When it is skipped, a private recorder entry is read through reflection and its recording flag
 * is cleared and marked dirty. Callers then receive an empty enumerator.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Kamera bir standın yakınındayken VideoCamera.RestartRecordingDelayed'in
// başlattığı otomatik 4 saniyelik kaydı atlar; uzaktaki kameralar etkilenmez.
[HarmonyPatch(typeof(VideoCamera), "RestartRecordingDelayed")]
internal static class StandSkipAutoRecordPatch
{
    private static bool Prefix(VideoCamera __instance, ref IEnumerator __result)
    {
        Transform t    = __instance.transform;
        // When the camera has a parent, the parent's position is tested against the 1.2 radius
        // instead of its own.
        Vector3   pos  = t.parent != null ? t.parent.position : t.position;
        if (!Plugin.IsNearStand(pos, 1.2f)) return true;

        Plugin.Log.LogInfo("[Stand] Tripoda yakin kamera: otomatik 4 saniyelik kayit iptal edildi.");
        // Kayıt bayrağı açık kaldıysa kapatılır.
        var e = (VideoInfoEntry)HarmonyLib.AccessTools
                 .Field(typeof(VideoCamera), "m_recorderInfoEntry")
                 .GetValue(__instance);
        if (e != null && e.isRecording)
        {
            e.isRecording = false;
            e.SetDirty();
        }
        // Returning false skips the original method, so __result must be set. The empty iterator
        // ends on its first MoveNext.
        __result = Nothing();
        return false;
    }

    private static IEnumerator Nothing()
    {
        yield break;
    }
}

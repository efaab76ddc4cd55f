/*
 * Two Harmony prefixes log the camera item guid on each RecordingsHandler StartRecording and
 * StopRecording call. They return void, so the original methods always run.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

// Her StartRecording çağrısını loglar.
[HarmonyPatch(typeof(RecordingsHandler), "StartRecording")]
internal static class StartRecordingLogPatch
{
    private static void Prefix(ItemInstanceData data, PhotonView playerView)
    {
        // A null playerView is logged as "null" instead of an actor number.
        Plugin.Log.LogInfo("[StartRecording] kamera=" + data.m_guid +
            " playerView=" + (playerView == null ? "null" : playerView.OwnerActorNr.ToString()));
    }
}

[HarmonyPatch(typeof(RecordingsHandler), "StopRecording")]
internal static class StopRecordingLogPatch
{
    private static void Prefix(ItemInstanceData data)
    {
        Plugin.Log.LogInfo("[StopRecording] kamera=" + data.m_guid);
    }
}

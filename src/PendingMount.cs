/*
 * Mutable data record with no behavior: stand id, guid, yaw, until.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

public class PendingMount
{
    public string standId;
    public string guid;
    public float  yaw;
    public float  until;
}

/*
 * Mutable per-stand data with no behavior; height starts at 1.25 and tilt at 0.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

public class CWStand
{
    public string    id;
    public Transform root;
    public Transform head;          // Camera Position noktası
    public Vector3   pos;
    public float     yaw;
    public float     height = 1.25f;
    public float     tilt   = 0f;
    public float     mountYaw = float.NaN;   // NaN = sahneden kilitlenmemiş
}

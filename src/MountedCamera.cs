/*
 * Pins its GameObject to a stored pose. Set records the pose and makes the Rigidbody kinematic.
 * FixedUpdate then writes the pose into the body each physics step, and LateUpdate reapplies it to
 * the transform after other frame-time movement.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

public class MountedCamera : MonoBehaviour
{
    // Kamerayı verilen konum ve yönde tutar; Rigidbody kinematik yapılır.
    private Vector3    pos;
    private Quaternion rot;
    private Rigidbody  rb;

    public void Set(Vector3 p, Quaternion r)
    {
        pos = p;
        rot = r;
        rb  = GetComponent<Rigidbody>();
        if (rb != null && !rb.isKinematic)
        {
            rb.linearVelocity  = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic     = true;
        }
        transform.SetPositionAndRotation(pos, rot);
    }

    void FixedUpdate()
    {
        if (rb == null) return;
        // Kinematic mode is re-forced here in case other code turned it off after Set.
        if (!rb.isKinematic) rb.isKinematic = true;
        rb.position = pos;
        rb.rotation = rot;
    }

    void LateUpdate()
    {
        transform.SetPositionAndRotation(pos, rot);
    }

}

/*
 * Holds one frame of player controls and packs it for the network. Serialize and Deserialize must
 * handle the same fields in the same order: two compressed axes, two compressed angles, then one
 * mask with the six flags and two spare bits.
 */
using HawkNetworking;
using System;
using UnityEngine;

[Serializable]
public struct PlayerInput : IInput, IHawkMessage
{
    public float horizontal;
    public float vertical;
    public float xRotationAngle;
    public float yRotationAngle;

    public bool bJump;
    public bool bLeftArmGrab;
    public bool bRightArmGrab;
    public bool bRagdoll;
    public bool bGameplayCameraExists;
    public bool bCameraInit;

    public void ResetInput()
    {
        // The rotation angles are left unchanged, so a reset keeps the last view direction.
        horizontal = 0;
        vertical = 0;
        bJump = false;
        bLeftArmGrab = false;
        bRightArmGrab = false;
        bRagdoll = false;
        bGameplayCameraExists = false;
        bCameraInit = false;
    }

    public void Deserialize(HawkNetReader reader)
    {
        horizontal = reader.ReadCompressedSingleInput();
        vertical = reader.ReadCompressedSingleInput();
        xRotationAngle = reader.ReadCompressedAngle();
        yRotationAngle = reader.ReadCompressedAngle();

        bool bUnusedBit6, bUnusedBit7;
        reader.ReadMask(out bJump, out bLeftArmGrab, out bRightArmGrab, out bRagdoll, out bGameplayCameraExists, out bCameraInit, out bUnusedBit6, out bUnusedBit7);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(horizontal);
        writer.WriteCompressedInput(vertical);
        writer.WriteCompressedAngle(xRotationAngle);
        writer.WriteCompressedAngle(yRotationAngle);
        // The last two mask bits are written as false and read into discarded locals, leaving room
        // for two more flags without changing the size.
        writer.WriteMask(bJump, bLeftArmGrab, bRightArmGrab, bRagdoll, bGameplayCameraExists, bCameraInit, false, false);
    }
}

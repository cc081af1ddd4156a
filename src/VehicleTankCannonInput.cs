/*
 * Defines the tank cannon's networked input: two compressed angles and a shoot flag. The wire
 * order is xRotation, yRotation, bShoot, which differs from the declaration order, and ResetInput
 * leaves every field unchanged.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

[System.Serializable]
public struct VehicleTankCannonInput : IInput
{
  
    public float yRotation;
    public float xRotation;
    public bool bShoot;
        
    public void ResetInput()
    {
    }

    public void Deserialize(HawkNetReader reader)
    {
        xRotation = reader.ReadCompressedAngle();
        yRotation = reader.ReadCompressedAngle();
        bShoot = reader.ReadBoolean();
    }

    
    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedAngle(xRotation);
        writer.WriteCompressedAngle(yRotation);
        writer.Write(bShoot);
    }
}

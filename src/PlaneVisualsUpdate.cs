/*
 * Carries a plane's visual state (speed, two flap angles, and the accelerate and grounded flags)
 * as a network message. Serialize writes the fields in one fixed order and Deserialize reads them
 * back in that order.
 */
using HawkNetworking;

public struct PlaneVisualsUpdate : IHawkMessage
{
    public float currentSpeed;
    public float flapsUpDownAngle;
    public float flapsLeftRightAngle;

    public bool bAccelerate;
    public bool bIsGrounded;

    public void Deserialize(HawkNetReader reader)
    {
        // Reads must match the order and encodings used by Serialize, or every later field is
        // misread.
        this.currentSpeed = reader.ReadSingle();
        this.flapsUpDownAngle = reader.ReadCompressedAngle();
        this.flapsLeftRightAngle = reader.ReadCompressedAngle();
        this.bAccelerate = reader.ReadBoolean();
        this.bIsGrounded = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(this.currentSpeed);
        writer.WriteCompressedAngle( this.flapsUpDownAngle );
        writer.WriteCompressedAngle( this.flapsLeftRightAngle );
        
        writer.Write( this.bAccelerate );
        writer.Write( this.bIsGrounded );
    }
}

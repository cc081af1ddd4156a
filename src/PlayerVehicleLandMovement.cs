using UnityEngine;

// Token: 0x020003A9 RID: 937
public abstract class PlayerVehicleLandMovement : PlayerVehicleMovement
{
}

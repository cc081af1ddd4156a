using UnityEngine;

// Token: 0x020003A8 RID: 936
public abstract class PlayerVehicleLand : PlayerVehicle, IVehicleLand, IVehicle
{
}

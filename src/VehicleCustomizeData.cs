/*
 * Network serialization defers entirely to the base customize data, adding no fields of its own.
 */
using HawkNetworking;
using System;
using UnityEngine;

[Serializable]
public class VehicleCustomizeData : VehicleCustomizeDataBase
{
	public override void Deserialize(HawkNetReader reader)
	{
		base.Deserialize(reader);
	}

	public override void Serialize(HawkNetWriter writer)
	{
		base.Serialize(writer);
	}
}

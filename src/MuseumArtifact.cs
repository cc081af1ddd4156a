/*
 * Networked artifact that tracks its own found state in the active museum mission and plays a
 * particle effect only while it is still unfound. On network start it subscribes to museum mission
 * starts. If such a mission is already running, it attaches to that mission at once. The mission's
 * found-changed callback for this object's GUID then turns the particle on or off. SetFound is how
 * other code marks the artifact found through the mission.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class MuseumArtifact : HawkNetworkSubBehaviour, ISpawnable
{
	/// <summary>
	/// Unity editor reset hook: makes sure the object also carries a DynamicObject and a MoneyBag
	/// set to the artifact money type.
	/// </summary>
	private void Reset()
	{
		if (!base.GetComponent<DynamicObject>())
		{
			base.gameObject.AddComponent<DynamicObject>();
		}
		if (!base.GetComponent<MoneyBag>())
		{
			MoneyBag moneyBag = base.gameObject.AddComponent<MoneyBag>();
			if (moneyBag)
			{
				moneyBag.SetMoneyType(MoneyType.Artifact);
			}
		}
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.missionManager = UnitySingleton<WorldMissionManager>.Instance;
		if (this.missionManager)
		{
			this.missionManager.AddStartCallback<WorldMissionMuseum>(new Action<WorldMission>(this.OnMissionStarted));
			Guid guid = this.GetGuid();
			WorldMissionMuseum firstActiveMissionByType = this.missionManager.GetFirstActiveMissionByType<WorldMissionMuseum>();
			if (firstActiveMissionByType)
			{
				this.OnMissionStarted(firstActiveMissionByType);
				return;
			}
			// With no museum mission running, the particle is stopped as if the artifact were
			// already found.
			this.OnFoundChangedCallback(guid, true, true);
		}
	}

	private void OnMissionStarted(WorldMission mission)
	{
		this.MuseumMissionClearUp();
		this.museumMission = (mission as WorldMissionMuseum);
		if (this.museumMission)
		{
			Guid guid = this.GetGuid();
			this.museumMission.AddFoundChangedCallback(guid, new Action<Guid, bool, bool>(this.OnFoundChangedCallback));
			// Applies the mission's current state now, so the particle matches it without waiting
			// for a change.
			if (this.museumMission.HasFound(guid))
			{
				this.OnFoundChangedCallback(guid, true, true);
				return;
			}
			this.OnFoundChangedCallback(guid, false, false);
		}
	}

	private void MuseumMissionClearUp()
	{
		if (this.museumMission)
		{
			Guid guid = this.GetGuid();
			this.museumMission.RemoveFoundChangedCallback(guid, new Action<Guid, bool, bool>(this.OnFoundChangedCallback));
		}
		this.museumMission = null;
	}

	protected virtual void OnDestroy()
	{
		if (this.missionManager)
		{
			this.missionManager.RemoveStartCallback<WorldMissionMuseum>(new Action<WorldMission>(this.OnMissionStarted));
		}
		this.MuseumMissionClearUp();
	}

	private void OnFoundChangedCallback(Guid guid, bool bFound, bool bPreviouslyCompleted)
	{
		if (this.artifactParticle)
		{
			if (bFound)
			{
				this.artifactParticle.Stop();
				return;
			}
			this.artifactParticle.Play();
		}
	}

	public Guid GetGuid()
	{
		if (!this.guidComponent)
		{
			this.guidComponent = base.GetComponent<GUIDComponent>();
		}
		// The GUIDComponent is looked up once and cached; RequireComponent keeps it on the same
		// object.
		return this.guidComponent.GetGUID();
	}

	public bool SetFound(bool bFound)
	{
		// Returns false when no museum mission is attached; otherwise returns whatever the
		// mission's SetFound reports.
		return this.museumMission && this.museumMission.SetFound(base.transform, bFound, this.GetGuid());
	}

	public bool IsSpawnable()
	{
		return UnitySingleton<WorldMissionManager>.Instance && UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionMuseum>();
	}

	[SerializeField]
	private BaseParticle artifactParticle;

	private GUIDComponent guidComponent;

	private WorldMissionManager missionManager;

	private WorldMissionMuseum museumMission;
}

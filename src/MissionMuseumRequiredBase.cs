/*
 * Base for scene objects that react to whether every artifact in a serialized GUID list has been
 * found in the active museum mission. Start and OnMissionStarted subscribe to found-changed events
 * on the current mission for each GUID that parses. Any change re-runs Check, which stores the
 * result in bCompleted and passes it to the subclass through OnComplete. MuseumMissionClearUp
 * drops those subscriptions before the mission reference is replaced or the object is destroyed.
 */
using System;
using UnityEngine;

public abstract class MissionMuseumRequiredBase : MonoBehaviour
{
	protected abstract void OnComplete(bool bComplete, bool bPreviouslyCompleted);

	protected virtual void Start()
	{
		this.missionManager = UnitySingleton<WorldMissionManager>.Instance;
		if (this.missionManager)
		{
			// Registered even when no museum mission is active yet, so a mission that starts later
			// still reaches OnMissionStarted.
			this.missionManager.AddStartCallback<WorldMissionMuseum>(new Action<WorldMission>(this.OnMissionStarted));
			this.museumMission = this.missionManager.GetFirstActiveMissionByType<WorldMissionMuseum>();
			if (this.museumMission)
			{
				for (int i = 0; i < this.requiredArtifactsGUIDs.Length; i++)
				{
					Guid id;
					if (Guid.TryParse(this.requiredArtifactsGUIDs[i], out id))
					{
						this.museumMission.AddFoundChangedCallback(id, new Action<Guid, bool, bool>(this.OnFoundChangedCallback));
					}
				}
			}
			// Evaluated once at startup even without a mission, with true passed as the
			// previously-completed flag.
			this.Check(true);
		}
	}

	protected virtual void OnMissionStarted(WorldMission mission)
	{
		this.MuseumMissionClearUp();
		this.museumMission = (mission as WorldMissionMuseum);
		if (this.museumMission)
		{
			for (int i = 0; i < this.requiredArtifactsGUIDs.Length; i++)
			{
				Guid id;
				if (Guid.TryParse(this.requiredArtifactsGUIDs[i], out id))
				{
					this.museumMission.AddFoundChangedCallback(id, new Action<Guid, bool, bool>(this.OnFoundChangedCallback));
				}
			}
		}
		this.Check(true);
	}

	private void Check(bool bPreviouslyCompleted)
	{
		// Starts true, so with no active mission or an empty GUID list the requirement counts as
		// met. Strings that fail Guid.TryParse are skipped rather than counted as missing.
		// Example: with GUIDs A and B where only A is found, the loop stops at B and reports
		// false.
		bool bComplete = true;
		if (this.museumMission)
		{
			for (int i = 0; i < this.requiredArtifactsGUIDs.Length; i++)
			{
				Guid guid;
				if (Guid.TryParse(this.requiredArtifactsGUIDs[i], out guid) && !this.museumMission.HasFound(guid))
				{
					bComplete = false;
					break;
				}
			}
		}
		this.bCompleted = bComplete;
		this.OnComplete(bComplete, bPreviouslyCompleted);
	}

	protected virtual void MuseumMissionClearUp()
	{
		if (this.museumMission)
		{
			for (int i = 0; i < this.requiredArtifactsGUIDs.Length; i++)
			{
				Guid id;
				if (Guid.TryParse(this.requiredArtifactsGUIDs[i], out id))
				{
					this.museumMission.RemoveFoundChangedCallback(id, new Action<Guid, bool, bool>(this.OnFoundChangedCallback));
				}
			}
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
		this.Check(bPreviouslyCompleted);
	}

	protected virtual void OnDrawGizmosSelected()
	{
	}

	[SerializeField]
	[MuseumArtifact]
	protected string[] requiredArtifactsGUIDs;

	protected WorldMissionManager missionManager;

	protected WorldMissionMuseum museumMission;

	protected bool bCompleted;
}

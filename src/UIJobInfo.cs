using UnityEngine;

/// <summary>
/// Per-player job sheet chooser. Each dispenser type maps to one serialized sheet, and at most one
/// sheet is tracked as active at a time.
/// </summary>
public class UIJobInfo : UIPlayerBasedElement
{
	[SerializeField] private UIJobInfoElement	prototypeJobInfo		= null;
	[SerializeField] private UIJobInfoElement	pizzaJobInfo			= null;
	[SerializeField] private UIJobInfoElement	garbageJobInfo			= null;
	[SerializeField] private UIJobInfoElement	furnitureJobInfo		= null;
	[SerializeField] private UIJobInfoElement	hospitalJobInfo			= null;
	[SerializeField] private UIJobInfoElement	burgerJobInfo			= null;
	[SerializeField] private UIJobInfoElement	raceGroundJobInfo		= null;
	[SerializeField] private UIJobInfoElement	raceSeaJobInfo			= null;
	[SerializeField] private UIJobInfoElement	raceAirJobInfo			= null;
	[SerializeField] private UIJobInfoElement	overrideJobInfo			= null;
	[SerializeField] private UIJobInfoElement	powerPlantJobInfo		= null;
	[SerializeField] private UIJobInfoElement	newsRoundJobInfo		= null;
	[SerializeField] private UIJobInfoElement	farmPlowingJobInfo		= null;
	[SerializeField] private UIJobInfoElement	farmSeedingJobInfo		= null;
	[SerializeField] private UIJobInfoElement	farmHarvestJobInfo		= null;
    [SerializeField] private UIJobInfoElement	minerJobInfo		    = null;
	[SerializeField] private UIJobInfoElement	quizJobInfo		        = null;
	[SerializeField] private UIJobInfoElement	fireFighterJobInfo		= null;
	[SerializeField] private UIJobInfoElement	woodCutterJobInfo		= null;
	[SerializeField] private UIJobInfoElement	scienceMachineJobInfo	= null;
	[SerializeField] private UIJobInfoElement	treasureJobInfo			= null;
	[SerializeField] private UIJobInfoElement	taxiJobInfo				= null;
	[SerializeField] private UIJobInfoElement	iceCreamJobInfo			= null;
	[SerializeField] private UIJobInfoElement	airRescueJobInfo		= null;

	private UIJobInfoElement activeJobInfo = null;

	/// <summary>
	/// All sheets are force-hidden at start so none is left visible from the scene or the animator
	/// before a job is offered.
	/// </summary>
	protected override void Start()
	{
		base.Start();
		ForceHideAllJobInfo();
	}

	public void ShowJobInfo(JobDispensorBehaviour jobDispensor, System.Action<PlayerController> acceptJobAction, System.Action<PlayerController> declineJobAction)
	{
		// The previous sheet is hidden first, so switching dispensers never leaves two sheets up
		// for the same player.
		HideJobInfo();

		UIJobInfoElement jobInfoElement = null;

		// The first matching type wins. Air rescue is tested before hospital, so if one dispenser
		// type derives from the other, moving these checks changes which sheet is shown.
		if(jobDispensor is PizzaShopJobDispensor)
			jobInfoElement = pizzaJobInfo;
		else if(jobDispensor is GarbageJobDispensor)
			jobInfoElement = garbageJobInfo;
		else if(jobDispensor is FurnitureDeliveryJobDispensor)
			jobInfoElement = furnitureJobInfo;
		else if (jobDispensor is AirRescueJobDispensor)
            jobInfoElement = airRescueJobInfo;
        else if(jobDispensor is HospitalJobDispensor)
			jobInfoElement = hospitalJobInfo;
		else if(jobDispensor is BurgerJobDispensor)
			jobInfoElement = burgerJobInfo;
		else if(jobDispensor is RaceAirJobDispensor)
			jobInfoElement = raceAirJobInfo;
		else if(jobDispensor is RaceSeaJobDispensor)
			jobInfoElement = raceSeaJobInfo;
		else if(jobDispensor is RaceGroundJobDispensor)
			jobInfoElement = raceGroundJobInfo;
		else if(jobDispensor is PowerPlantJobDispensor)
			jobInfoElement = powerPlantJobInfo;
		else if(jobDispensor is NewsRoundJobDispensor)
			jobInfoElement = newsRoundJobInfo;
		else if(jobDispensor is FarmPlowingJobDispensor)
			jobInfoElement = farmPlowingJobInfo;
		else if(jobDispensor is FarmSeedingJobDispensor)
			jobInfoElement = farmSeedingJobInfo;
		else if(jobDispensor is FarmHarvestingJobDispensor)
			jobInfoElement = farmHarvestJobInfo;
		else if(jobDispensor is MinerJobDispensor)
			jobInfoElement = minerJobInfo;
		else if(jobDispensor is QuizMasterJobDispensor)
			jobInfoElement = quizJobInfo;
		else if(jobDispensor is FireFighterJobDispensor)
			jobInfoElement = fireFighterJobInfo;
		else if(jobDispensor is WoodCutterJobDispensor)
			jobInfoElement = woodCutterJobInfo;
		else if(jobDispensor is ScienceMachineJobDispensor)
			jobInfoElement = scienceMachineJobInfo;
		else if(jobDispensor is TreasureJobDispensor)
			jobInfoElement = treasureJobInfo;
		else if(jobDispensor is TaxiJobDispensor)
			jobInfoElement = taxiJobInfo;
		else if(jobDispensor is IceCreamJobDispensor)
			jobInfoElement = iceCreamJobInfo;

		// An override component on the dispenser always replaces the type-based choice, even when
		// a matching sheet was found above.
		JobDispensorSheetOverride jobDispensorSheetOverride = jobDispensor.GetComponent<JobDispensorSheetOverride>();

		if(jobDispensorSheetOverride)
		{
			jobInfoElement = overrideJobInfo;

			// The shared override sheet is re-skinned with the dispenser's own sprite. Without a
			// sprite, it keeps whatever background the last override set.
			if (jobInfoElement && jobDispensorSheetOverride.GetSheetSprite())
				jobInfoElement.SetJobBackground(jobDispensorSheetOverride.GetSheetSprite());
			else
				Debug.LogWarning("ShowJobInfo doesn't have override sprite or is NULL" + jobDispensor.name, jobDispensor);
		}

		// An unmapped dispenser, or an override with no override sheet assigned, falls back to the
		// prototype sheet and logs a warning.
		if(!jobInfoElement)
		{
			jobInfoElement = prototypeJobInfo;
			Debug.LogWarning("ShowJobInfo doesn't have ui for " + jobDispensor.name, jobDispensor);
		}

		// If even the prototype is unassigned, nothing is shown and activeJobInfo keeps its
		// previous value.
		if(jobInfoElement)
		{
			jobInfoElement.Show(jobDispensor, acceptJobAction, declineJobAction);
			activeJobInfo = jobInfoElement;
		}
	}

	/// <summary>
	/// This only hides the tracked sheet. Sheets never shown through ShowJobInfo are left alone.
	/// </summary>
	public void HideJobInfo()
	{
		if(activeJobInfo)
			activeJobInfo.Hide();
	}

	/// <summary>
	/// This goes through every child sheet, including ones not wired to a field, and skips
	/// animations.
	/// </summary>
	private void ForceHideAllJobInfo()
	{
		UIJobInfoElement[] jobInfos = GetComponentsInChildren<UIJobInfoElement>();

		foreach(UIJobInfoElement internalJobInfo in jobInfos)
			internalJobInfo.ForceHide();
	}

	public UIJobInfoElement GetActiveJobInfo()
	{
		return activeJobInfo;
	}
}

using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Treasure sheet with three priced difficulty buttons. These buttons send a request directly and
/// never close the sheet.
/// </summary>
public class UIJobInfoElementTreasure : UIJobInfoElement
{
	[SerializeField] private Button easyButton	= null;
	[SerializeField] private Button midButton	= null;
	[SerializeField] private Button hardButton	= null;

	[SerializeField] private TextMeshProUGUI easyPriceText	= null;
	[SerializeField] private TextMeshProUGUI midPriceText	= null;
	[SerializeField] private TextMeshProUGUI hardPriceText	= null;

	protected override void Awake()
	{
		base.Awake();

		if(easyButton)
			easyButton.onClick.AddListener(OnEasyButtonClicked);

		if(midButton)
			midButton.onClick.AddListener(OnMidButtonClicked);

		if(hardButton)
			hardButton.onClick.AddListener(OnHardButtonClicked);
	}

	public override void Show(JobDispensorBehaviour jobDispensor, System.Action<PlayerController> acceptJobAction, System.Action<PlayerController> declineJobAction)
	{
		base.Show(jobDispensor, acceptJobAction, declineJobAction);

		// Prices are refreshed on every Show because the dispenser may differ between offers.
		UpdateText(easyPriceText, TreasureDifficulty.Easy);
		UpdateText(midPriceText, TreasureDifficulty.Medium);
		UpdateText(hardPriceText, TreasureDifficulty.Hard);
	}

	private void UpdateText(TextMeshProUGUI textMesh, TreasureDifficulty difficulty)
	{
		if(textMesh)
		{
			// This cast throws if the sheet is used with a non-treasure dispenser. The exception
			// is not caught here.
			TreasureDifficultySettings settings = ((TreasureJobDispensor)jobDispensor).GetTreasureSettings(difficulty);
			if(settings != null)
			{
				// A cost of exactly 0 shows "Free". Any other value shows as, for example, "$250".
				if(settings.cost == 0)
					textMesh.text = "Free";
				else
					textMesh.text = "$" + settings.cost;
			}
		}
	}

	private void OnEasyButtonClicked()
	{
		TreasureJobDispensor treasureJobDispensor = jobDispensor as TreasureJobDispensor;
		if(treasureJobDispensor)
		{
			// The local affordability check only gates the request. On failure, a prompt is shown
			// and no request is sent.
			if(treasureJobDispensor.CanAfford(playerController, TreasureDifficulty.Easy))
				treasureJobDispensor.ClientRequestTreasureJob(playerController, TreasureDifficulty.Easy);
			else
				playerBasedUI.GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this", new PromptButtonAction("Ok", null));
		}
	}

	private void OnMidButtonClicked()
	{
		TreasureJobDispensor treasureJobDispensor = jobDispensor as TreasureJobDispensor;
		if(treasureJobDispensor)
		{
			if(treasureJobDispensor.CanAfford(playerController, TreasureDifficulty.Medium))
				treasureJobDispensor.ClientRequestTreasureJob(playerController, TreasureDifficulty.Medium);
			else
				playerBasedUI.GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this", new PromptButtonAction("Ok", null));
		}
	}

	private void OnHardButtonClicked()
	{
		TreasureJobDispensor treasureJobDispensor = jobDispensor as TreasureJobDispensor;
		if(treasureJobDispensor)
		{
			if(treasureJobDispensor.CanAfford(playerController, TreasureDifficulty.Hard))
				treasureJobDispensor.ClientRequestTreasureJob(playerController, TreasureDifficulty.Hard);
			else
				playerBasedUI.GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this", new PromptButtonAction("Ok", null));
		}
	}
}

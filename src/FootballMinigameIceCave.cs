using FMODUnity;
using System.Collections;
using UnityEngine;

/// <summary>
/// Ice Cave Specific Logic that does flourishes on each goal scored. It has two options. All penguins flourish or some penguins flourish 
/// where this is set by the [0-1] value which will be the percentage of all animals that should flourish
/// </summary>
public class FootballMinigameIceCave : MonoBehaviour
{
	[SerializeField]
	private FootballMinigame minigame = null;
	[SerializeField]
	private Animal[] animals = null;
	[SerializeField]
	[Range(0f, 1f)]
	private float chanceToFlourish = 0.5f;
	[SerializeField]
	[EventRef]
	private string goalSoundOneShot = "event:/Objects/IceCave/Objects_IceCave_PenguinAnn_GoalScored_Broadcaster";

	private void Start()
	{
		minigame.onGoal += OnGoal;
	}

	private void OnGoal(FootballMinigame.FootBallMinigameTeam minigameTeam)
	{
		if (animals != null && chanceToFlourish != 0.0f)
		{
			for (int i = 0; i < animals.Length; i++)
			{
				// A chance of exactly 1 always flourishes, skipping the random roll; each animal
				// rolls independently, so with 0.5 and 10 animals about 5 flourish.
				var bFlourish = chanceToFlourish == 1.0f || Random.value <= chanceToFlourish;
				if (bFlourish)
				{
					Animal animal = animals[i];
					// Random delay up to one second staggers the flourishes so animals do not all
					// react on the same frame.
					float delay = Random.Range(0.0f, 1.0f);
					StartCoroutine(DelayFlourish(animal, delay));
				}
			}
		}

		if (!string.IsNullOrEmpty(goalSoundOneShot))
		{
			RuntimeManager.PlayOneShot(goalSoundOneShot, transform.position);
		}
	}

	private IEnumerator DelayFlourish(Animal animal, float seconds)
	{
		float time = Time.time;
		while((Time.time - time) <= seconds)
		{
			yield return null;
		}

		// The animal may be destroyed while waiting.
		if(animal)
		{
			animal.Flourish_Internal();
		}
	}
}

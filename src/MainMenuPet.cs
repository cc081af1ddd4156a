/*
 * Shows the last selected player's pet at a spawn point on the main menu and makes it flourish at
 * random intervals. The pet is spawned at Start if the save data is already there, and again each
 * time the save manager reports newly loaded data. Each spawn waits for persistent content to load
 * and replaces any pet spawned earlier.
 */
using HawkNetworking;
using UnityEngine;

public class MainMenuPet : MonoBehaviour
{
	[SerializeField]
	private Transform spawnPoint;

	[SerializeField]
	private float minFlourish = 5;
	[SerializeField]
	private float maxFlourish = 20;

	private float time;
	private float timeFlourish;

	private Pet pet;

	void Start()
	{
		var data = SaveGameManager.Instance.GetLastSelectedPlayerPersistentData();
		if (data != null)
		{
			OnLoaded(data);
		}

		// The gap is a random number of seconds between minFlourish and maxFlourish, 5 to 20 by
		// default.
		timeFlourish = Random.Range(minFlourish, maxFlourish);
	}

	void OnEnable()
	{
		if (SaveGameManager.Instance)
		{
			SaveGameManager.Instance.onLastSelectedPlayerPersistentDataLoaded += OnLoaded;
		}
	}

	void OnDisable()
	{
		// Uses InstanceExists rather than Instance, so unsubscribing only touches a manager that
		// already exists.
		if (SaveGameManager.InstanceExists)
		{
			SaveGameManager.Instance.onLastSelectedPlayerPersistentDataLoaded -= OnLoaded;
		}
	}

	void Update()
	{
		// time starts at 0, so the first flourish comes once Time.time passes timeFlourish,
		// counted from the game's start.
		if (Time.time - time >= timeFlourish)
		{
			time = Time.time;
			timeFlourish = Random.Range(minFlourish, maxFlourish);

			if (pet)
			{
				PetMovement petMovement = pet.GetPetMovement();
				if (petMovement)
				{
					petMovement.TriggerFlourish(false);
				}
			}
		}
	}

	private void OnLoaded(SavePlayerPersistentData data)
	{
		//Ensure that all data is actually loaded
		UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
		{
			PetData? petData = data.PetData.GetSelectedPet();
			if (petData.HasValue)
			{
				// Nothing is spawned if the selected pet's guid has no prefab or if no spawn point
				// is set.
				Pet petPrefab = UnitySingleton<PetManager>.Instance.GetPetPrefab(petData.Value.guid);
				if (petPrefab && spawnPoint)
				{
					HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(petPrefab.gameObject,
					(networkBehaviour) =>
					{
						// The earlier pet is destroyed only once the new one exists, so repeated
						// loads leave a single pet.
						if (networkBehaviour is Pet petPrefabNetworkBehavior)
						{
							//Destroy already spawned pet
							if (pet)
							{
								Destroy(pet.gameObject);
							}
							petPrefabNetworkBehavior.SetPetData(petData.Value);
							pet = petPrefabNetworkBehavior;
						}
					},
						spawnPoint.position,
						spawnPoint.rotation);
				}
			}
		});
	}

	private void OnDrawGizmos()
	{
		if (spawnPoint)
		{
			Gizmos.color = Color.yellow;
			Gizmos.DrawWireCube(transform.position + Vector3.up * 0.5f, Vector3.one);
		}
	}

}

/*
 * Holds an authored array of pets and registers or unregisters the whole array with the PetManager
 * singleton. bRegistered makes each Register pair with one Unregister, and OnValidate clears the
 * flag after inspector edits.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Pets", menuName = "ScriptableObjects/Data/Pets", order = 1)]
public class PetsScriptableObject : ScriptableObject
{
    #region Members

    [SerializeField]
    private Pet[] pets;

    private bool bRegistered;

    #endregion

    #region Private Functions

    private void OnValidate()
    {
        bRegistered = false;
    }

    #endregion

    #region Public Functions

    public void Register()
    {
        if (bRegistered)
        {
            Debug.LogError("Already registered");
            return;
        }

        // The flag flips before PetManager.Instance is used.
        bRegistered = true;

        PetManager.Instance.Register(pets);
    }

    public void Unregister()
    {
        if (!bRegistered)
        {
            Debug.LogError("Already not registered");
            return;
        }

        bRegistered = false;

        PetManager.Instance.Unregister(pets);
    }

    public Pet[] GetAllPets()
    {
        return pets;
    }
    #endregion
}

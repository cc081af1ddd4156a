/*
 * Shows or hides every renderer under the pet, gathered once in Awake, together with the pet's
 * name display.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetRenderer : MonoBehaviour
{
    Renderer[] renderers;
    Pet pet;

    private void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>();
        pet = GetComponent<Pet>();
    }

    public void SetVisible(bool bVisible)
    {
        // Renderers destroyed since Awake are skipped.
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer)
            {
                renderer.enabled = bVisible;
            }
        }

        pet.SetPetNameVisible(bVisible);
    }
}

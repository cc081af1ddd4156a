using UnityEngine;

//This object is visible in the editor (non-play) and will automatically be deleted if hit play
//Usefull if you want to have objects visible in the editor but invisible on play
public class ChunkVisibleEditorObject : MonoBehaviour
{
    void Awake()
    {
        // Destroys the object in play mode only; in the editor it stays visible.
        if(Application.isPlaying) {
            Destroy(gameObject);
        }
    }
}

/*
 * Holds post-processing profiles for a default case and four console targets. GetProfile returns
 * the default profile only.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[CreateAssetMenu(fileName = "PostProcessingProfileData", menuName = "ScriptableObjects/Data/PostProcessingProfileData", order = 1)]
public class PostProcessingProfileData : ScriptableObject
{
    /// <summary>
    /// Assigned in the inspector; if it is left empty, GetProfile returns null.
    /// </summary>
    [SerializeField]
    private PostProcessProfile defaultProfile;
    [SerializeField]
    private PostProcessProfile xboxOneProfile;
    [SerializeField]
    private PostProcessProfile xboxSeriesProfile;
    [SerializeField]
    private PostProcessProfile playStation4Profile;
    [SerializeField]
    private PostProcessProfile playStation5Profile;

    public PostProcessProfile GetProfile()
    {
        return defaultProfile;
    }
}

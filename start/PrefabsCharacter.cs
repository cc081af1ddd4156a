// The start's part: the character model the game dresses (a skinned mesh with its material, under a
// CharacterCustomize) and the prefabs built on it: the menu's character renderer and the networked player
// character, a ragdoll (hips holding the body, chest, head, arms ending in grabbing hands, legs ending in feet)
// with the camera's focus point and a speech bubble.
using UnityEngine;
using UnityEngine.StandIn;

public static partial class Prefabs
{
    /// <summary>The networked player character: the game's character components on the root; the model (a skinned
    /// mesh whose root bone holds its LOD group), the animated skeleton (an Animator with the anim controller) and the
    /// ragdoll (each part a rigidbody driven towards its bone of the skeleton) under it.</summary>
    static GameObject PlayerCharacter()
    {
        GameObject go = Root("PlayerCharacter");
        go.AddComponent<PlayerCharacter>();
        // What hides the character when it is taken away (a respawn).
        go.AddComponent<VanishComponent>();
        go.GetComponent<CharacterCustomize>().Set("skinnedMesh", Model(go.transform));

        // The animated skeleton the ragdoll follows.
        GameObject animation = Child(go.transform, "Animation");
        Transform animHips = Child(animation.transform, "Hips").transform;
        Transform animChest = Child(animHips, "Chest").transform;
        Transform animHead = Child(animChest, "Head").transform;
        Transform[] animArms = { Child(animChest, "LeftUpperArm").transform, null, Child(animChest, "RightUpperArm").transform, null };
        animArms[1] = Child(animArms[0], "LeftLowerArm").transform;
        animArms[3] = Child(animArms[2], "RightLowerArm").transform;
        Transform[] animLegs = { Child(animHips, "LeftUpperLeg").transform, null, Child(animHips, "RightUpperLeg").transform, null };
        animLegs[1] = Child(animLegs[0], "LeftLowerLeg").transform;
        animLegs[3] = Child(animLegs[2], "RightLowerLeg").transform;

        // The ragdoll: the hips hold the body; hands end the arms and feet the legs.
        GameObject hips = Part(go.transform, "Hips", new Vector3(0f, 1f, 0f), animHips);
        hips.GetComponent<RagdollPart>().Set("bParent", true);
        GameObject chest = Part(hips.transform, "Chest", new Vector3(0f, 0.3f, 0f), animChest);
        GameObject head = Part(chest.transform, "Head", new Vector3(0f, 0.4f, 0f), animHead);
        GameObject leftUpperArm = Part(chest.transform, "LeftUpperArm", new Vector3(-0.25f, 0.2f, 0f), animArms[0]);
        GameObject leftHand = Part(leftUpperArm.transform, "LeftHand", new Vector3(-0.35f, 0f, 0f), animArms[1]);
        GameObject rightUpperArm = Part(chest.transform, "RightUpperArm", new Vector3(0.25f, 0.2f, 0f), animArms[2]);
        GameObject rightHand = Part(rightUpperArm.transform, "RightHand", new Vector3(0.35f, 0f, 0f), animArms[3]);
        GameObject leftUpperLeg = Part(hips.transform, "LeftUpperLeg", new Vector3(-0.15f, -0.2f, 0f), animLegs[0]);
        GameObject leftFoot = Part(leftUpperLeg.transform, "LeftFoot", new Vector3(0f, -0.7f, 0f), animLegs[1]);
        GameObject rightUpperLeg = Part(hips.transform, "RightUpperLeg", new Vector3(0.15f, -0.2f, 0f), animLegs[2]);
        GameObject rightFoot = Part(rightUpperLeg.transform, "RightFoot", new Vector3(0f, -0.7f, 0f), animLegs[3]);
        leftUpperArm.AddComponent<RagdollUpperArm>();
        rightUpperArm.AddComponent<RagdollUpperArm>();
        leftUpperLeg.AddComponent<RagdollUpperLeg>();
        rightUpperLeg.AddComponent<RagdollUpperLeg>();
        RagdollHandJoint leftHandJoint = leftHand.AddComponent<RagdollHandJoint>().Set("anchorTransform", leftHand.transform);
        RagdollHandJoint rightHandJoint = rightHand.AddComponent<RagdollHandJoint>().Set("anchorTransform", rightHand.transform);
        leftHandJoint.Set("otherHand", rightHandJoint);
        rightHandJoint.Set("otherHand", leftHandJoint);
        hips.AddComponent<PlayerBody>().Set("leftHand", leftHandJoint).Set("rightHand", rightHandJoint)
            .Set("leftFoot", leftFoot.AddComponent<RagdollFoot>()).Set("rightFoot", rightFoot.AddComponent<RagdollFoot>())
            .Set("head", head.GetComponent<RagdollPart>()).Set("rigidbody", hips.GetComponent<Rigidbody>());
        Child(head.transform, "CameraFocus").AddComponent<CameraFocusPlayerCharacter>();
        // The speech bubble over the head (the character's dialog copies it for each local player).
        GameObject bubble = Child(head.transform, "Dialog");
        GameObject bubbleCanvas = Child(bubble.transform, "Canvas");
        bubbleCanvas.AddComponent<Canvas>();
        bubble.AddComponent<NPCDialog>().Set("speechBubbleTransform", bubbleCanvas.transform)
            .Set("bubbleText", Child(bubbleCanvas.transform, "Text").AddComponent<TMPro.TextMeshProUGUI>());
        // The points under the hips that stand on a standing spot (the feet) and rest on a seat (the bottom).
        Transform feet = Child(hips.transform, "Feet").transform;
        feet.localPosition = new Vector3(0f, -0.9f, 0f);
        Transform bottom = Child(hips.transform, "Bottom").transform;
        bottom.localPosition = new Vector3(0f, -0.2f, 0f);

        animation.AddComponent<Animator>();
        animation.AddComponent<PlayerCharacterAnimController>().Set("playerAnimator", animation.GetComponent<Animator>())
            .Set("anim_hipTransform", animHips).Set("anim_ChestTransform", animChest).Set("feetTransform", feet)
            .Set("bottomSitdownTransform", bottom)
            .Set("hipAnimTarget", Target(hips)).Set("chestAnimTarget", Target(chest)).Set("headAnimTarget", Target(head))
            .Set("leftUpperArmAnimTarget", Target(leftUpperArm)).Set("leftLowerArmAnimTarget", Target(leftHand))
            .Set("rightUpperArmAnimTarget", Target(rightUpperArm)).Set("rightLowerArmAnimTarget", Target(rightHand))
            .Set("leftUpperLegAnimTarget", Target(leftUpperLeg)).Set("leftLowerLegAnimTarget", Target(leftFoot))
            .Set("rightUpperLegAnimTarget", Target(rightUpperLeg)).Set("rightLowerLegAnimTarget", Target(rightFoot));
        return go;
    }

    static RagdollAnimTarget Target(GameObject part) => part.GetComponent<RagdollAnimTarget>();

    /// <summary>A ragdoll part on the Ragdoll layer: a rigidbody with a sphere collider, jointed to its parent and
    /// driven towards its bone of the animated skeleton.</summary>
    static GameObject Part(Transform parent, string name, Vector3 localPosition, Transform bone)
    {
        GameObject part = Child(parent, name);
        part.layer = LayerMask.NameToLayer("Ragdoll");
        part.transform.localPosition = localPosition;
        bone.localPosition = localPosition;
        part.AddComponent<SphereCollider>();
        part.AddComponent<RagdollPart>();
        part.AddComponent<RagdollAnimTarget>().Set("target", bone);
        return part;
    }

    /// <summary>The character's model under parent: a skinned mesh with a material, whose root bone (the model
    /// object) holds the LOD group listing it.</summary>
    static SkinnedMeshRenderer Model(Transform parent)
    {
        GameObject model = Child(parent, "Model");
        GameObject meshObject = Child(model.transform, "Body");
        SkinnedMeshRenderer mesh = meshObject.AddComponent<SkinnedMeshRenderer>();
        mesh.sharedMaterial = new Material(Shader.Find("Standard"));
        mesh.sharedMesh = new Mesh();
        mesh.rootBone = model.transform;
        model.AddComponent<LODGroup>().SetLODs(new[] { new LOD { renderers = new Renderer[] { mesh } } });
        return mesh;
    }

    /// <summary>The character's model under parent: a skinned mesh with a material, dressed by CharacterCustomize
    /// (not networked when bNetworked is false).</summary>
    static CharacterCustomize CharacterModel(Transform parent, bool bNetworked)
    {
        GameObject character = Child(parent, "Character");
        return character.AddComponent<CharacterCustomize>().Set("skinnedMesh", Model(character.transform)).Set("bIsNetworked", bNetworked);
    }

    /// <summary>A character of its own and a camera that renders it for the save slot menu.</summary>
    static GameObject CharacterUIRenderer()
    {
        GameObject go = Root("CharacterUIRenderer");
        Camera camera = Child(go.transform, "Camera").AddComponent<Camera>();
        go.AddComponent<CharacterUIRenderer>().Set("characterCustomize", CharacterModel(go.transform, false)).Set("renderCamera", camera);
        Engine.AddResource("Start/UI/CharacterUIRenderer", go);
        return go;
    }
}

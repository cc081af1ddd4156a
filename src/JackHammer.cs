/*
 * Drives a grabbed jackhammer. The first grab starts a coroutine that kicks the rigidbody with
 * alternating vertical impulses and has the server switch the looping sound on for all clients.
 * The last release stops the coroutine and switches the sound off. The sound state travels as an
 * RPC that only the host's messages can change. The "on" RPC is sent buffered, and the buffer is
 * cleared when the sound is turned off. networkObject stays null until NetworkStart stores it.
 */
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class JackHammer : GrabStat, IHawkNetworkSubBehaviour
{
       [SerializeField]
       private float force = 1f;

       [SerializeField]
       private float interval = 0.1f;

       private byte RPC_CLIENT_SET_ON;

       [SerializeField]
       [EventRef]
       private string sound = "event:/Objects/ConstructionJob/Objects_Jackhammer";

       [SerializeField]
       private Rigidbody rigidbody;

       [SerializeField]
       private ConfigurableJoint configurableJoint;

       private Coroutine hammerCoroutine;

       private Quaternion startRotation;

       private EventInstance instance;

       private HawkNetworkObject networkObject;

       private void Awake()
       {
               // Stored inverted and written into the joint's targetRotation on every beat of
               // JackHammerAnimation.
               startRotation = Quaternion.Inverse(base.transform.localRotation);
       }

       public void RegisterRPCs(HawkNetworkObject networkObject)
       {
               RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
       }

       public void NetworkStart(HawkNetworkObject networkObject)
       {
               this.networkObject = networkObject;
       }

       public void NetworkPost(HawkNetworkObject networkObject)
       {
       }

       private void OnDestroy()
       {
               // Stops at once and releases the sound so no event instance outlives the object.
               if (instance.isValid())
               {
                       instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                       instance.release();
               }
       }

       protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
       {
               base.OnFirstGrab(character, handJoint);
               // Scene network objects never start hammering or sound.
               if (!networkObject.IsSceneNetworkObject())
               {
                       // Stops any previous coroutine first so only one loop ever pushes the
                       // rigidbody.
                       if (hammerCoroutine != null)
                       {
                               StopCoroutine(hammerCoroutine);
                               hammerCoroutine = null;
                       }
                       ServerSetSoundOn(bOn: true);
                       hammerCoroutine = StartCoroutine(JackHammerAnimation());
               }
       }

       protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
       {
               base.OnLastRelease(character, handJoint);
               if (!networkObject.IsSceneNetworkObject())
               {
                       if (hammerCoroutine != null)
                       {
                               StopCoroutine(hammerCoroutine);
                               hammerCoroutine = null;
                       }
                       ServerSetSoundOn(bOn: false);
               }
       }

       private IEnumerator JackHammerAnimation()
       {
               // Both yield instructions are made once and reused on every loop iteration.
               WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
               WaitForSeconds seconds = new WaitForSeconds(interval);
               bool bUp = true;
               while (true)
               {
                       yield return seconds;
                       // Waits the interval, then for the fixed update, so the impulse lands in
                       // the physics step.
                       yield return fixedUpdate;
                       // Only the vertical part of the transform's up is kept. A tilted up of
                       // (0.6, 0.8, 0) pushes with (0, 0.8, 0), so the kick weakens as the hammer
                       // leans.
                       Vector3 pushDirection = base.transform.up;
                       pushDirection.x = 0f;
                       pushDirection.z = 0f;
                       if (bUp)
                       {
                               // Scaling by mass makes the velocity change independent of mass:
                               // with force 1 held upright, each beat changes vertical speed by 1.
                               rigidbody.AddForce(pushDirection * force * rigidbody.mass, ForceMode.Impulse);
                       }
                       else
                       {
                               rigidbody.AddForce(pushDirection * (0f - force) * rigidbody.mass, ForceMode.Impulse);
                       }
                       // Alternates direction so successive beats go up, down, up, down.
                       bUp = !bUp;
                       // identity times startRotation is just startRotation, so each beat resets
                       // the joint target to the inverse of the starting local rotation.
                       configurableJoint.targetRotation = Quaternion.identity * startRotation;
               }
       }

       private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
       {
               if (info.sender.IsHost)
               {
                       bool bOn = reader.ReadBoolean();
                       SetSoundOn_Internal(bOn);
               }
       }

       private void ServerSetSoundOn(bool bOn)
       {
               if (networkObject != null && networkObject.IsServer())
               {
                       if (bOn)
                       {
                               // The "on" state is sent buffered, while "off" is sent unbuffered
                               // and then clears the buffered RPC.
                               networkObject.SendRPC(RPC_CLIENT_SET_ON, bBuffered: true, RPCRecievers.All, bOn);
                       }
                       else
                       {
                               networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, bOn);
                               networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
                       }
               }
       }

       private void SetSoundOn_Internal(bool bOn)
       {
               if (bOn)
               {
                       // An instance that is already valid is left playing, so repeated "on"
                       // messages create no second sound.
                       if (!instance.isValid() && !string.IsNullOrEmpty(sound))
                       {
                               instance = RuntimeManager.CreateInstance(sound);
                               RuntimeManager.AttachInstanceToGameObject(instance, base.transform, rigidbody);
                               instance.start();
                       }
               }
               else if (instance.isValid())
               {
                       instance.stop(STOP_MODE.ALLOWFADEOUT);
                       instance.release();
                       // Clearing the handle makes isValid false, so the next "on" creates a fresh
                       // instance.
                       instance.clearHandle();
               }
       }

       public GameObject GetGameObject()
       {
               return base.gameObject;
       }
}

/*
 * Turns a body hitting vegetation into a sound and a burst of particles at the contact point.
 * Interact runs on the host, plays the effect there and sends a message to the other peers. On
 * each peer, OnMessageRecieved accepts that message only from the host and plays the same effect.
 * Play looks up the configured entry for the vegetation type. The message handler is hooked only
 * while the component is enabled.
 */
using System;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Rustles vegetation that a body runs into: the host decides, plays it and tells the other peers
/// through the hedge interaction message, so each peer plays it once. Bodies slower than
/// minInteractSpeed pass quietly.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.LoadedFromResources, false, "Prefabs/Manager/VegetationManager")]
public class VegetationManager : UnitySingleton<VegetationManager>
{
    [Serializable]
    private class VegetationInteraction
    {
        public VegetationType vegetationType;
        [EventRef]
        public string sound;
        public ParticleSystem particles;
        public int particleCount = 10;
    }

    private struct HedgeInteractMessage : IHawkMessage
    {
        public VegetationType vegetationType;
        public Vector3 position;

        /// <summary>
        /// The type travels as a single byte, and Deserialize must read the fields back in this
        /// same order.
        /// </summary>
        public void Serialize(HawkNetWriter writer)
        {
            writer.Write((byte)vegetationType);
            writer.Write(position);
        }

        public void Deserialize(HawkNetReader reader)
        {
            vegetationType = (VegetationType)reader.ReadByte();
            position = reader.ReadVector3();
        }
    }

    /// <summary>
    /// Play uses the first entry whose type matches, so later entries with a duplicate type are
    /// never used.
    /// </summary>
    [SerializeField]
    private VegetationInteraction[] interactions = new VegetationInteraction[0];

    [SerializeField]
    private float minInteractSpeed = 2.0f;

    private void OnEnable()
    {
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onMessageRecieved += OnMessageRecieved;
        }
    }

    private void OnDisable()
    {
        // Unlike Instance, InstanceExists never finds or creates a network manager, so disabling
        // this during teardown cannot make one.
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onMessageRecieved -= OnMessageRecieved;
        }
    }

    /// <summary>
    /// Only the host acts; a client hears the interaction when the host's message arrives.
    /// </summary>
    public void Interact(VegetationType vegetationType, Vector3 position, float speed)
    {
        HawkNetworkManager networkManager = HawkNetworkManager.DefaultInstance;
        // With the default of 2.0, a speed of 1.5 returns here. Clients always return here, since
        // the host's message plays the effect for them.
        if (speed < minInteractSpeed || !networkManager.IsServer())
        {
            return;
        }

        Play(vegetationType, position);

        HedgeInteractMessage message = new HedgeInteractMessage { vegetationType = vegetationType, position = position };
        // Delivery is unreliable, so a lost message means that peer misses this rustle.
        networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, WobblyNetworkMessages.HEDGE_INTERACT, message.SerializeNonAlloc());
    }

    private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
    {
        if (messageid != WobblyNetworkMessages.HEDGE_INTERACT || !sender.IsHost)
        {
            return;
        }

        HedgeInteractMessage message = data.Deserialize<HedgeInteractMessage>();
        Play(message.vegetationType, message.position);
    }

    private void Play(VegetationType vegetationType, Vector3 position)
    {
        VegetationInteraction interaction = Array.Find(interactions, x => x != null && x.vegetationType == vegetationType);
        if (interaction == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(interaction.sound))
        {
            RuntimeManager.PlayOneShot(interaction.sound, position);
        }

        if (interaction.particles)
        {
            // Only position is overridden, so each of the particleCount particles (10 by default)
            // takes its other values from the particle system's own settings.
            interaction.particles.Emit(new ParticleSystem.EmitParams { position = position }, interaction.particleCount);
        }
    }
}

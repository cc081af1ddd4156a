/*
 * Serializable record pairing a science ore with its y angle, particle and screen mesh.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ScienceOreData
{
	public ScienceOre scienceOre;

	public float yAngle;

	public BaseParticle particle;

    public Mesh screenMesh;
}

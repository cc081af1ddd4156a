/*
 * Networked behaviour with no logic of its own. It only exposes empty enable and disable hooks for
 * subclasses.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class StaticObject : HawkNetworkBehaviour {
  protected override void NetworkStart(HawkNetworkObject networkObject){
    base.NetworkStart(networkObject);
  } 
  protected override void RegisterRPCs(HawkNetworkObject networkObject){
    base.RegisterRPCs(networkObject);
  }
  protected virtual void OnEnable(){}
  protected virtual void OnDisable(){}
}

/*
 * Picks navigation targets for an agent from one combined index space: indices [0, nodes) are
 * fixed nodes, the next foods.Count indices are foods, then come players. GetRandomNodeIndex
 * chooses the closest food first, otherwise the closest player, and a random node only when
 * neither exists. GetNodeByIndex maps an index from that space back to a Transform.
 */
using System.Collections.Generic;
using UnityEngine;
public class NodeNavigationArea : NavigationArea {
  [SerializeField]
  private List<Transform> nodes = new List<Transform>();
  protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject) {
    base.RegisterRPCs(networkObject);
  }
  protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject) {
    base.NetworkStart(networkObject);
  }
  public virtual int GetRandomNodeIndex(GameObject navAgentGameObject){
    if(!navAgentGameObject){
      return -1;
    }
    int numNodes = GetNodesCount();
    
    // Food takes priority over players. Example: with 3 nodes and 2 foods, closest food 1 gives
    // index 4.
    int indexClosestFood = FindClosestFoodIndex(navAgentGameObject);
    if (indexClosestFood >= 0){
      return numNodes + indexClosestFood;
    }
    int numFoods = foods.Count;
    int indexClosestplayer = FindClosestPlayerIndex(navAgentGameObject);
    if (indexClosestplayer >= 0) {
      // Example: with 3 nodes and 2 foods, closest player 0 gives index 5.
      return numNodes + numFoods + indexClosestplayer;
    }
    // Only reached when there is no usable food and no usable player.
    return UnityEngine.Random.Range(0, nodes.Count);
  }
  public int FindClosestFoodIndex(GameObject navAgentGameObject){
    float distanceClosestFood = float.MaxValue;
    int indexClosestFood = -1;
    Vector3 position = navAgentGameObject.transform.position;
    // Destroyed or null entries are skipped. The result is -1 if none are left.
    for (int i = 0; i < foods.Count; i++){
      if (!foods[i]) {
        continue;
      }
      float distance = Vector3.Distance(position, foods[i].transform.position);
      if (distance < distanceClosestFood){
        distanceClosestFood = distance;
        indexClosestFood = i;
      }
    }
    return indexClosestFood;
  }
  public int FindClosestPlayerIndex(GameObject navAgentGameObject){
    float distanceClosestplayer = float.MaxValue;
    int indexClosestplayer = -1;
    Vector3 position = navAgentGameObject.transform.position;
    for (int i = 0; i < players.Count; i++){
      if (!players[i]) {
        continue;
      }
      float distance = Vector3.Distance(position, players[i].GetPlayerTransform().position);
      if (distance < distanceClosestplayer){
        distanceClosestplayer = distance;
        indexClosestplayer = i;
      }
    }
    return indexClosestplayer;
  }
  public virtual Transform GetNodeByIndex(GameObject navAgentGameObject, int index) {
    int numNodes = GetNodesCount();
    // Undoes the offsets. Example: 3 nodes, 2 foods, index 5 becomes 2, which is not below 2, so
    // it becomes 0 and resolves to players[0].
    if (index >= numNodes) {
        index -= numNodes;
        if (index < foods.Count) {
            if (foods[index]) {
                return foods[index].transform;
            }
        } else {
            index -= foods.Count;
            if (index < players.Count) {
                PlayerCharacter player = players[index];
                if (player) {
                    return player.GetPlayerTransform();
                }
            }
        }
        // A destroyed food or player, or an index past the players, gives null.
        return null;
    }
    return nodes[index];
}
  public int GetNodesCount(){
    return nodes.Count;
  }
  public void GetRandomNode(GameObject navAgentGameObject, out int index, out Transform node){
    // The defaults -1 and null remain when nodes is null or no index is found.
    index = -1;
    node = null;
    if (nodes != null){
      index = GetRandomNodeIndex(navAgentGameObject);
      if (index >= 0) {
        node = GetNodeByIndex(navAgentGameObject, index);
      }
    }
  }
}

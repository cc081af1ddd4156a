/*
 * Picks a random navmesh point within radius of an animal. It returns Vector3.zero when there is
 * no animal or no point is found.
 */
using UnityEngine;
using UnityEngine.AI;
public class RandomNavigationArea : NavigationArea
{
  public Vector3 RandomNavmeshLocation(Animal animal, float radius) {
    if (!animal) {
      return Vector3.zero;
    }
    Vector3 randomPosition = Random.insideUnitSphere * radius + animal.transform.position;
    NavMeshHit hit;
    Vector3 finalPosition = Vector3.zero;
    // The search distance equals the radius, with area mask 1.
    if (NavMesh.SamplePosition(randomPosition, out hit, radius, 1)) {
      finalPosition = hit.position;
    }
    return finalPosition;
  }
}

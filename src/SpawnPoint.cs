using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A lane's spawn place: the cars now on the lane, its speed range and the turn its cars may take.
/// </summary>
public class SpawnPoint : MonoBehaviour
{
	public List<EnemyCarMover> activeCars = new List<EnemyCarMover>();
	public float minSpeed = 30;
	public float maxSpeed = 40;
	public TrafficGenerator.TurnType allowedTurn = TrafficGenerator.TurnType.NO_TURN;
}

using UnityEngine;

/// <summary>
/// Returns a wreck to the "Enemies" pool a few seconds after it is added; a traffic car also
/// leaves the generator's lists.
/// </summary>
public class Despawner : MonoBehaviour
{
	public float delay = 3;
	private float timer;

	void Update()
	{
		timer += Time.deltaTime;
		if (timer < delay) return;
		PoolManager.Pools["Enemies"].Despawn(transform);
		EnemyCarMover car = GetComponent<EnemyCarMover>();
		if (car) TrafficGenerator.Instance.despawnEvent(car);
	}
}

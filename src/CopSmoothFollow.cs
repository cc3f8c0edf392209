using UnityEngine;

/// <summary>
/// Steers the cop's z toward its target's z, faster with a greater strength.
/// </summary>
public class CopSmoothFollow : MonoBehaviour
{
	public Transform target;
	public float strength = 1;

	void Update()
	{
		if (target == null) return;
		Vector3 position = transform.position;
		position.z = Mathf.Lerp(position.z, target.position.z, strength * Time.deltaTime);
		transform.position = position;
	}
}

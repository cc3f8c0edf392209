/*
 * Carries a crashed flag, false until some other code sets it.
 */
using UnityEngine;

public class MobNearMiss : MonoBehaviour
{
	public bool crashed = false;
}

/*
 * Player car state; getInstance returns the last one to wake, or null before any has, and its
 * avatar's MECollider serves hit tests.
 */
using ME;
using UnityEngine;

public class PlayerCarManager : MonoBehaviour
{
	private static PlayerCarManager instance;
	public GameObject carAvatar;
	public bool turbo;
	public bool crashed;
	public PlayMakerFSM CommonStateFsm;

	public static PlayerCarManager getInstance()
	{
		return instance;
	}

	void Awake()
	{
		instance = this;
	}

	public MECollider getMeCollider()
	{
		return carAvatar.GetComponent<MECollider>();
	}

	public void disableNitro()
	{
		turbo = false;
	}
}

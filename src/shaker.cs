using System;
using UnityEngine;

/// <summary>
/// Camera work for a crash; the shot itself is art, so it hands straight on to what follows.
/// </summary>
public class shaker : MonoBehaviour
{
	public static void ShowCrash(Vector3 point, bool fromRight, bool big, int strength, Action done)
	{
		done();
	}
}

/*
 * Moves a whole object hierarchy onto one named layer, the root first and then each child's
 * subtree in turn.
 */
using UnityEngine;

namespace Engine.Utility
{
	public static class ApplicationUtils
	{
		public static void ChangeLayersRecursively(Transform transform, string layerName)
		{
			transform.gameObject.layer = LayerMask.NameToLayer(layerName);
			foreach (Transform child in transform)
			{
				ChangeLayersRecursively(child, layerName);
			}
		}
	}
}

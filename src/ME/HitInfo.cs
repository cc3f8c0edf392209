using UnityEngine;

namespace ME.MEMath.Bounds
{
	/// <summary>
	/// Where two MEColliders met.
	/// </summary>
	public struct HitInfo
	{
		public Vector3 point;
	}
}

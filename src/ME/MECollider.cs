using ME.MEMath.Bounds;
using UnityEngine;

namespace ME
{
	/// <summary>
	/// A box of the given size around its transform, tested against other boxes without physics.
	/// </summary>
	public class MECollider : MonoBehaviour
	{
		public Vector3 size = new Vector3(4, 2, 2);

		public Bounds GetBounds()
		{
			return new Bounds(transform.position, size);
		}

		public bool Intersects(MECollider other, ref HitInfo hitInfo)
		{
			Bounds mine = GetBounds(), theirs = other.GetBounds();
			if (!mine.Intersects(theirs)) return false;
			hitInfo.point = (mine.center + theirs.center) * 0.5f;
			return true;
		}
	}
}

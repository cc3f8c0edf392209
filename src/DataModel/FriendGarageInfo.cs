using DataModel.DataSpace;

namespace DataModel
{
	/// <summary>
	/// What a friend drives, and who the friend is on Facebook.
	/// </summary>
	public class FriendGarageInfo
	{
		public CarId CurrentCarId;
		public ColorId ColorId;
		public VinylId VinylId;
		public DisksId DisksId;
		public string FacebookId;
	}
}

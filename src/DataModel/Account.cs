/*
 * Holds the player's name, empty until set, and a cash total that AddCash adjusts.
 */
using CodeStage.AntiCheat.ObscuredTypes;

namespace DataModel
{
	public class Account
	{
		public string userName = string.Empty;
		public ObscuredInt Cash;

		public void AddCash(ObscuredInt amount)
		{
			Cash = Cash + amount;
		}
	}
}

namespace DataModel
{
	public class RaceManager
	{
		public Race CurrentRace;
	}

	/// <summary>
	/// The player's data: the race under way and the account.
	/// </summary>
	public class GameDataModel
	{
		public RaceManager RaceManager = new RaceManager();
		public Account Account = new Account();
	}
}

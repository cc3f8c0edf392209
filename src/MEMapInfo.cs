/*
 * Describes one map entry by category, map id and leaderboard type; MEMissions keeps the chosen
 * one.
 */
using DataModel.DataSpace;

public class MEMapInfo
{
	public enum ComplexityLevel { Any }

	public MEMapsUITypeChoose.Category category;
	public MapId mapId;
	public MELeaderboardController.Type type;
}

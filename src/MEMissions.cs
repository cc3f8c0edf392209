/// <summary>
/// The race the player is about to start.
/// </summary>
public static class MEMissions
{
	public enum Type { FreeRide }

	public static bool Is1vs1;
	public static MEMapInfo mapInfo;
	public static object currentMission;
	public static object currentComplexity;
	public static MEMapInfo.ComplexityLevel currentComplexityLevel;
	public static Type type;
}

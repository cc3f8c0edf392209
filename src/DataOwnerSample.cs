using UnityEngine;

/// <summary>
/// Owns the game's data model; DataModel stays null until one wakes.
/// </summary>
public class DataOwnerSample : MonoBehaviour
{
	public static DataModel.GameDataModel DataModel { get; private set; }

	void Awake()
	{
		DataModel = new DataModel.GameDataModel();
	}
}

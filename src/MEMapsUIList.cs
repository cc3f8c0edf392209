using System;
using System.Linq;
using DataModel.DataSpace;
using UnityEngine;

/// <summary>
/// The maps menu; its list holds one free ride map per MapId.
/// </summary>
public class MEMapsUIList : MonoBehaviour
{
	public static MEMapsUIList instance;
	public MEMapsInfo mapsInfo = new MEMapsInfo();

	void Awake()
	{
		instance = this;
	}
}

public class MEMapsInfo
{
	private readonly MEMapInfo[] maps = ((MapId[])Enum.GetValues(typeof(MapId)))
		.Select(id => new MEMapInfo { mapId = id, category = MEMapsUITypeChoose.Category.FreeRideAndMultiplayer })
		.ToArray();

	public MEMapInfo[] GetMaps(MEMapsUITypeChoose.Category category)
	{
		return maps.Where(map => map.category == category).ToArray();
	}
}

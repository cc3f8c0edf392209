/*
 * Id enums for the data model; MEMapsInfo makes one free ride map per MapId value.
 */
namespace DataModel.DataSpace
{
	public enum MapId { Map1, Map2, Map3, Map4, Map5, Map6 }

	public enum CarId { Bmw_6 }

	public enum ColorId { Cosmic_blue }

	public enum VinylId { Panda }

	public enum DisksId { Standard }

	public enum MissionCategory { CopovTrap }
}

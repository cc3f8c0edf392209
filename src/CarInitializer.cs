using DataModel.DataSpace;
using UnityEngine;

/// <summary>
/// Builds a road car: a root that follows the car's body, and the body with its collider and side
/// collision detection. Model, paint, vinyl and disks are art: the body is a blank placeholder.
/// </summary>
public class CarInitializer : MonoBehaviour
{
	public static GameObject InitializeRoadCar(CarId carId, ColorId colorId, VinylId vinylId, DisksId disksId)
	{
		var car = new GameObject(carId.ToString());
		var body = new GameObject(carId + " " + colorId + " " + vinylId + " " + disksId);
		body.transform.parent = car.transform;
		body.AddComponent<Collider>();
		body.AddComponent<sideCollisionDetection>();
		car.AddComponent<SmoothFollow>().carMain = body;
		return car;
	}
}

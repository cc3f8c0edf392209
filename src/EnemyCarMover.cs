/*
 * Moves one pooled traffic car along -x at a rate set by the traffic speed and its own speed,
 * tracking the net distance since spawn. Update passes slowdowns to nextCar, fires a one-time
 * sound event, runs either a lane change or a random brake after 200 units, and despawns the car
 * through the pool and TrafficGenerator.despawnEvent past |minPosition|. allowTurn approves lane
 * changes and moves the car's row in TrafficGenerator, while HOTween tweens drive speed, turnFromZ
 * and rotation. A Car-layer trigger hit turns the car into a falling physics body, which init
 * reverses for reuse.
 */
using UnityEngine;
using Holoville.HOTween;
using System;

public class EnemyCarMover : MonoBehaviour
{
	public TrafficGenerator.TurnType turnType = TrafficGenerator.TurnType.NO_TURN;
	
	[HideInInspector]
	public float minPosition = -100;
	/// <summary>
	/// Flagged by SendCrash.
	/// </summary>
	private MobNearMiss mobNearMiss = null;

	/// <summary>
	/// The car this one slows when it closes in; cleared on despawn.
	/// </summary>
	public EnemyCarMover nextCar;

	[HideInInspector]
	public int myRowIndex = -100;
	private float distance = 0;

	public float speed = 50;
	public float size = 20;
	public bool isAlive = true;
	private bool debugCollisions = false;
	private bool shouldBrake = false;
	private bool braked = false;
	private bool turning = false;
	private bool turned = false;
	[HideInInspector]
	public float turnFromZ = 0;
	[HideInInspector]
	public Tweener speedTweener;
	private Tweener turnTweener;
	private Tweener turnTweenerRot;
	public Transform brakeLight;
	public TurnLight turnLightRight, turnLightLeft;
	public float soundEventDistance = 350;
	/// <summary>
	/// Static, so clearing it freezes every mover at once.
	/// </summary>
	public static bool canMove = true;
	public Vector3 lastPosition = new Vector3();
	public Quaternion lastRotation = new Quaternion();

	public bool isTouched = false;

	void Start()
	{
		init();
	}

	public void init()
	{
		isTouched = false;
		isAlive = true;
		Destroy(GetComponent<counterTurnJump>());
		Destroy(GetComponent<Despawner>());
		mobNearMiss = GetComponent<MobNearMiss>();
		rigidbody.detectCollisions = false;
		rigidbody.velocity = Vector3.zero;
		rigidbody.angularVelocity = Vector3.zero;
		rigidbody.useGravity = false;
		// Undoes the solid collider and gravity a crash switches on.
		collider.isTrigger = true;
		if (speedTweener != null)
		{
			speedTweener.Kill();
			speedTweener = null;
		}
		shouldBrake = false;
		braked = false;
		turning = false;
		turned = false;
		soundEvent = false;
		distance = 0;
		// Range(0, 100) yields 0..99, so 29 of 100 values (71..99) make the car brake.
		shouldBrake = UnityEngine.Random.Range(0, 100) > 70;
		if (brakeLight != null)
			brakeLight.gameObject.SetActive(false);
		if (debugCollisions)
		{
			renderer.materials[0].color = Color.white;
			renderer.materials[1].color = Color.white;
		}
	}

	public void SendCrash()
	{
		if (mobNearMiss != null)
			mobNearMiss.crashed = true;
	}

	public void changeSpeedTo(float _speed)
	{
		float maxTime = 1.7f;
		if (brakeLight != null)
			brakeLight.gameObject.SetActive(true);
		// Slowing to a full stop takes 3.5 s instead of 1.7 s.
		if (_speed == 0)
			maxTime = 3.5f;
		speedTweener = HOTween.To(this, maxTime, new TweenParms().Prop("speed", _speed));
	}

	public float distanceToNextCar = 0;
	public float distanceToBrake = 0;

	void Update()
	{		
		if (!canMove)
			return;
		// Snapshot taken before this frame's movement.
		this.lastPosition = this.transform.position;
		this.lastRotation = this.transform.rotation;
		// With a traffic speed of 100 and speed 50 the car holds still; slower cars scroll toward
		// -x and faster ones toward +x, which makes distance shrink.
		float scrollSpeed = (TrafficGenerator.Instance.CurrentCarSpeed - speed * 2) * Time.deltaTime;
		distance += scrollSpeed;
		// Only a slower car holds up nextCar; with size 20 the brake zone is 60 units, and inside
		// 25 units nextCar copies the speed at once instead of tweening.
		if (nextCar != null && speed < nextCar.speed)
		{
			distanceToNextCar = Mathf.Abs((nextCar.transform.position - transform.position).magnitude);
			distanceToBrake = size / 2 + 50;
			if (speed < nextCar.speed && distanceToNextCar < distanceToBrake)
			{
				if (distanceToNextCar < (size / 2) + 15)
				{
					nextCar.speed = speed;
				}
				else if (nextCar.speedTweener == null)
				{
					nextCar.changeSpeedTo(speed);
				}
			}
		}


		transform.position += -Vector3.right * scrollSpeed;

		float turnDuration = 2.0f;
		float brakeDuration = 1f;
		// The sound event fires once per spawn.
		if (distance > soundEventDistance && !soundEvent)
		{
			soundEvent = true;
			PlayMakerFSM fsm = GetComponent<PlayMakerFSM>();
			if (fsm != null)
			{
				fsm.SendEvent("soundEvent");
			}
		}
		if (turnType != TrafficGenerator.TurnType.NO_TURN)
		{
			
			if (!turning && !turned && distance > 200)
			{
				// A refused turn is never retried, and the early return skips the rest of this
				// frame, including the despawn check.
				if (!allowTurn())
				{
					turned = true;
					return;
				}
				else
				{
					// myRowIndex already holds the new row, since allowTurn updated it.
					TrafficGenerator.Instance.lastSpawnedCarsByTrack[myRowIndex] = this;
				}
				turning = true;
				turnFromZ = transform.position.z;
				Vector3 turnToPosition;
				Vector3 turnToRotation;
				if (turnType == TrafficGenerator.TurnType.LEFT_TURN)
				{
					if (turnLightLeft != null)
					{
						turnLightLeft.Play();
					}
					// Shifts 6.1 units sideways; the rotation tween yaws out and back through the
					// Yoyo loop, each half taking 1 s.
					turnToPosition = transform.position + transform.right * 6.1f;
					turnToRotation = new Vector3(0, -100, 0);
				}
				else
				{
					if (turnLightRight != null)
					{
						turnLightRight.Play();
					}
					turnToPosition = transform.position - transform.right * 6.1f;
					turnToRotation = new Vector3(0, -80, 0);
				}
				turnTweener = HOTween.To(this, turnDuration, new TweenParms()
					.Prop("turnFromZ", turnToPosition.z)
						.Ease(EaseType.EaseInOutSine)
						.OnComplete(OnTurnComplete));
				turnTweenerRot = HOTween.To(transform, turnDuration / 2, new TweenParms()
					.Prop("rotation", turnToRotation)
						.Ease(EaseType.EaseInOutSine)
						.Loops(2, LoopType.Yoyo));
			}
			if (turning)
			{
				// The tween changes turnFromZ, not the transform, so the value is applied here.
				Vector3 tempPosition = transform.position;
				tempPosition.z = turnFromZ;
				transform.position = tempPosition;
			}
		}
		else if (shouldBrake && !braked && distance > 200)
		{
			// Brakes only when no active car is assigned as nextCar.
			if (nextCar == null || !nextCar.gameObject.activeSelf)
			{
				braked = true;
				if (brakeLight != null)
					brakeLight.gameObject.SetActive(true);
				// Halves speed over 1 s; this tween is not kept in speedTweener.
				HOTween.To(this, brakeDuration, new TweenParms().Prop("speed", speed / 2).Ease(EaseType.EaseInOutSine));
			}
		}

		// The default minPosition of -100 despawns after 100 units of net travel.
		if (distance > Mathf.Abs(minPosition))
		{
			nextCar = null;
			distance = 0;
			PoolManager.Pools["Enemies"].Despawn(transform);
			TrafficGenerator.Instance.despawnEvent(this);
		}

	}

	/// <summary>
	/// The neighbouring row is myRowIndex - 1 for LEFT_TURN and + 1 otherwise. Any car there within
	/// 40 units in x blocks the turn, as does a faster car at smaller x or a slower car at larger
	/// x, since either closes the gap; e.g. a car 60 units behind at speed 60 against our 50
	/// refuses. On success the car is moved between rows in TrafficGenerator.
	/// </summary>
	bool allowTurn()
	{
		bool result = false;
		EnemyCarMover[] activeCars;
		int desiredRowIndex = myRowIndex;
		if (turnType == TrafficGenerator.TurnType.LEFT_TURN)
		{
			desiredRowIndex = myRowIndex - 1;
		}
		else
		{
			desiredRowIndex = myRowIndex + 1;
		}
		activeCars = TrafficGenerator.Instance.getActiveCarsInRow(desiredRowIndex);
		if (activeCars == null)
		{
			result = true;
		}
		else
		{
			result = true;
			foreach (var car in activeCars)
			{
				float gap = car.transform.position.x - transform.position.x;
				if (Mathf.Abs(gap) > 40)
				{
					if (car.transform.position.x < transform.position.x && car.speed > speed)
					{
						result = false;
						break;
					}
					else if (car.transform.position.x > transform.position.x && car.speed < speed)
					{
						result = false;
						break;
					}
				}
				else
				{
					result = false;
					break;
				}
			}
		}
		if (result)
		{
			TrafficGenerator.Instance.moveToRow(this, myRowIndex, desiredRowIndex);
			myRowIndex = desiredRowIndex;
		}
		return result;
	}

	/// <summary>
	/// Also called on crash to cancel a lane change midway; killing both tweens stops them writing
	/// turnFromZ and rotation.
	/// </summary>
	public void OnTurnComplete()
	{
		if (turnLightLeft != null)
		{
			turnLightLeft.Stop();
		}
		if (turnLightRight != null)
		{
			turnLightRight.Stop();
		}
		turned = true;
		turning = false;
		if (turnTweener != null)
		{
			turnTweener.Kill();
		}
		turnTweener = null;
		if (turnTweenerRot != null)
		{
			turnTweenerRot.Kill();
		}
		turnTweenerRot = null;
	}

	void OnTriggerEnter(Collider other)
	{
		if (other.gameObject.layer == LayerMask.NameToLayer("Car"))
		{
			if (debugCollisions)
			{
				renderer.materials[0].color = Color.red;
				renderer.materials[1].color = Color.red;
				other.renderer.materials[0].color = Color.cyan;
				other.renderer.materials[1].color = Color.cyan;
			}

			isAlive = false;
			OnTurnComplete();
			CopAI_back cop = gameObject.GetComponent<CopAI_back>();
			if (cop)
			{
				cop.enabled = false;
			}
			CopSmoothFollow follower = gameObject.GetComponent<CopSmoothFollow>();
			if (follower)
			{
				Destroy(follower);
			}
			// The crashed car keeps 70% of its speed.
			speed *= 0.7f;
			// Only a Car-layer object gets the jump and despawn helpers, and only once.
			if (gameObject.layer == LayerMask.NameToLayer("Car") && gameObject.GetComponent<Despawner>() == null)
			{
				gameObject.AddComponent<counterTurnJump>();
				gameObject.AddComponent<Despawner>();
			}
			// From here the car is a solid body under gravity until init runs again.
			collider.isTrigger = false;
			rigidbody.useGravity = true;
		}
	}

	/// <summary>
	/// Set once per spawn after soundEventDistance; reset by init.
	/// </summary>
	bool soundEvent = false;
}

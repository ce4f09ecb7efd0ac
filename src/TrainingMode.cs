using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.Controls;

public class TrainingMode : MonoBehaviour {
	[Header("Spawn Settings")]
	public Vector3 SpawnCenter = Vector3.zero;
	public Vector3 SpawnSize = new Vector3(10f, 5f, 10f);
	
	[Header("Target Settings")]
	public int MaxStaticTargets = 1;
	public int MaxMovingTargets = 5;

	[Header("Static Target Settings")]
	public float EasyStaticRespawnTime = 4f;
	public float MediumStaticRespawnTime = 2.5f;
	public float HardStaticRespawnTime = 1f;

	[Header("Moving Target Settings")]
	public float EasyMovingSpeed = 0.8f;
	public float MediumMovingSpeed = 1.3f;
	public float HardMovingSpeed = 1.8f;

	[Header("Armor Settings")]
	public int ArmorEnabled = 100;
	
	[Header("Mannequin Settings")]
	public GameObject MannequinPrefab;
	public Transform DummyParent;
	public int ArmorDisabled = 0;
	public Canvas TrainingCanvas = null;
	[Header("Buttons (SHOOTABLE!)")]
	public UnityEngine.UI.Text StartStopButtonText;
	public UnityEngine.UI.Button StartStopButton;
	public UnityEngine.UI.Button StaticTargetButton;
	public UnityEngine.UI.Button MovingTargetButton;
	public UnityEngine.UI.Button ArmorButton;
	public UnityEngine.UI.Button EasyButton;
	public UnityEngine.UI.Button MediumButton;
	public UnityEngine.UI.Button HardButton;
	
	[Header("UI")]
	public UnityEngine.UI.Text ScoreText;
	public Sprite CommonBtnSprite;
	public Sprite CommonDefSprite;

	[Header("Animation Settings")]
	public Animator DummyCharacterAnimator;
	public string IdleAnimationState = "Idle";
	public string RunAnimationState = "Run";
	public float AnimationTransitionSpeed = 0.2f;

	[Header("Sound Settings")]
	public AudioClip CountdownSound;
	public AudioClip StartSound;
	public AudioClip SpawnSound;
	public AudioClip StopSound;
	public float CountdownInterval = 1f;

	[Header("Button Colors")]
	private UnityEngine.Color startActiveColor = new UnityEngine.Color(200f/255f, 120f/255f, 120f/255f, 1f);
	private UnityEngine.Color startInactiveColor = new UnityEngine.Color(1f, 1f, 1f, 1f);
	private UnityEngine.Color buttonTextColor = new UnityEngine.Color(0f, 0f, 0f, 1f);

	[Header("Bullet Hole Settings")]
	public GameObject BulletHolePrefab;

	// Training state
	private bool isTrainingActive = false;
	private bool enableArmor = false;
	private DifficultyLevel currentDifficulty = DifficultyLevel.Easy;
	private TargetType nextTargetType = TargetType.Static;
	private List<TrainingTarget> activeTargets = new List<TrainingTarget>();
	private float sessionStartTime = 0f;
	private int totalDamageDealt = 0;
	private int targetsDestroyed = 0;
	private Coroutine spawnCoroutine = null;
	private Coroutine movementCoroutine = null;
	private AudioSource audioSource;
	private bool isCountingDown = false;
	private int mannequinSerial = 0;

	public NetworkView trainingPhotonView;

	/// <summary>
	/// The NetworkView is looked for on this object, then on its parents, and only then added. All
	/// RPCs below go through whichever one is found.
	/// </summary>
	private void Start() {
		// Get NetworkView component for RPC calls
		trainingPhotonView = GetComponent<NetworkView>();
		
		// Try to find NetworkView on parent if not found on this object
		if (trainingPhotonView == null) {
			trainingPhotonView = GetComponentInParent<NetworkView>();
		}
		
		// If still null, create one
		if (trainingPhotonView == null) {
			trainingPhotonView = gameObject.AddComponent<NetworkView>();
		}
		
		InitializeTraining();
		SetupUICallbacks();
	}

	private void Update() {
		if (isTrainingActive) {
			UpdateUI();
			UpdateStaticTargets();
		}
	}

	private void UpdateStaticTargets() {
		// Handle static target respawning
		for (int i = activeTargets.Count - 1; i >= 0; i--) {
			TrainingTarget target = activeTargets[i];
			if (target.type == TargetType.Static && target.isVisible) {
				target.respawnCountdown -= Time.deltaTime;
				if (target.respawnCountdown <= 0) {
					// Hide current mannequin
					if (target.mannequin != null) {
						target.mannequin.SetActive(false);
					}
					target.isVisible = false;
					
					// Spawn new one
					if (isTrainingActive) {
						StartCoroutine(RespawnStaticTarget(target));
					}
				}
			}
		}
	}

	private IEnumerator RespawnStaticTarget(TrainingTarget oldTarget) {
		// Wait a bit then spawn new one
		if (oldTarget.mannequin != null) {
			Destroy(oldTarget.mannequin);
		}
		activeTargets.Remove(oldTarget);
		
		yield return null;
		
		if (isTrainingActive && MultiplayerNetwork.player.IsMasterClient) {
			SpawnStaticTarget();
		}
	}

	private void InitializeTraining() {
		audioSource = GetComponent<AudioSource>();
		if (audioSource == null) {
			audioSource = gameObject.AddComponent<AudioSource>();
		}

		// Enable mannequin by default (show it when training opens)
		if (DummyParent != null) {
			DummyParent.gameObject.SetActive(true);
			Debug.Log("[Training] ✓ Mannequin enabled by default!");
		}

		UpdateStatusTexts();
	}

	private void SetupUICallbacks() {
		Debug.Log("[Training] ========== SETTING UP SHOOTABLE UI BUTTONS ==========");
		Debug.Log($"[Training] StartStopButton: {(StartStopButton != null ? StartStopButton.name : "NULL")}");
		Debug.Log($"[Training] StaticTargetButton: {(StaticTargetButton != null ? StaticTargetButton.name : "NULL")}");
		Debug.Log($"[Training] MovingTargetButton: {(MovingTargetButton != null ? MovingTargetButton.name : "NULL")}");
		Debug.Log($"[Training] ArmorButton: {(ArmorButton != null ? ArmorButton.name : "NULL")}");
		Debug.Log($"[Training] EasyButton: {(EasyButton != null ? EasyButton.name : "NULL")}");
		Debug.Log($"[Training] MediumButton: {(MediumButton != null ? MediumButton.name : "NULL")}");
		Debug.Log($"[Training] HardButton: {(HardButton != null ? HardButton.name : "NULL")}");

		// Setup each button as shootable target
		SetupShootableButton(StartStopButton, "START_STOP", () => { ToggleTraining(); });
		SetupShootableButton(StaticTargetButton, "STATIC_TARGET", () => { 
				if (!isTrainingActive) {
					if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
						trainingPhotonView.RPC("RPC_SetTargetType", NetworkTargets.AllBuffered, (int)TargetType.Static);
					} else {
						RPC_SetTargetType((int)TargetType.Static);
					}
				}
			});
		SetupShootableButton(MovingTargetButton, "MOVING_TARGET", () => { 
				if (!isTrainingActive) {
					if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
						trainingPhotonView.RPC("RPC_SetTargetType", NetworkTargets.AllBuffered, (int)TargetType.Moving);
					} else {
						RPC_SetTargetType((int)TargetType.Moving);
					}
				}
			});
		SetupShootableButton(ArmorButton, "ARMOR", () => { 
			if (!isTrainingActive) { 
				// Armor is toggled only on this client. Unlike target type and difficulty, it is
				// not sent over the network.
				ToggleArmor(); 
				UpdateButtonAppearance(ArmorButton, "ARMOR", enableArmor);
			} 
		});
		SetupShootableButton(EasyButton, "EASY", () => { 
				if (!isTrainingActive) {
					if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
						trainingPhotonView.RPC("RPC_SetDifficulty", NetworkTargets.AllBuffered, (int)DifficultyLevel.Easy);
					} else {
						RPC_SetDifficulty((int)DifficultyLevel.Easy);
					}
				}
			});
		SetupShootableButton(MediumButton, "MEDIUM", () => { 
				if (!isTrainingActive) {
					if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
						trainingPhotonView.RPC("RPC_SetDifficulty", NetworkTargets.AllBuffered, (int)DifficultyLevel.Medium);
					} else {
						RPC_SetDifficulty((int)DifficultyLevel.Medium);
					}
				}
			});
		SetupShootableButton(HardButton, "HARD", () => { 
				if (!isTrainingActive) {
					if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
						trainingPhotonView.RPC("RPC_SetDifficulty", NetworkTargets.AllBuffered, (int)DifficultyLevel.Hard);
					} else {
						RPC_SetDifficulty((int)DifficultyLevel.Hard);
					}
				}
			});

		// Initial button appearances
		UpdateButtonAppearance(StaticTargetButton, "STATIC_TARGET", nextTargetType == TargetType.Static);
		UpdateButtonAppearance(MovingTargetButton, "MOVING_TARGET", nextTargetType == TargetType.Moving);
		UpdateButtonAppearance(ArmorButton, "ARMOR", enableArmor);
		UpdateButtonAppearance(EasyButton, "EASY", currentDifficulty == DifficultyLevel.Easy);
		UpdateButtonAppearance(MediumButton, "MEDIUM", currentDifficulty == DifficultyLevel.Medium);
		UpdateButtonAppearance(HardButton, "HARD", currentDifficulty == DifficultyLevel.Hard);

		UpdateStatusTexts();

		Debug.Log("[Training] ========== ✓ ALL BUTTONS ARE NOW SHOOTABLE TARGETS! ==========");
	}

	/// <summary>
	/// Setup a button so that shooting it triggers its action
	/// </summary>
	private void SetupShootableButton(UnityEngine.UI.Button button, string buttonTag, System.Action onHit) {
		if (button == null) {
			Debug.LogWarning($"[Training] ⚠ Button '{buttonTag}' is NULL!");
			return;
		}

		Debug.Log($"[Training] Setting up button: {button.name}");

		// Rename button GameObject to identify it
		button.gameObject.name = "TrainingButton_" + buttonTag;

		Debug.Log($"[Training] ✓ Renamed to: {button.gameObject.name}");

		// Add TrainingButton component to handle hits
		TrainingButton trainingButton = button.GetComponent<TrainingButton>();
		// The component is reused if present, so repeated setup does not stack TrainingButton
		// components.
		if (trainingButton == null) {
			trainingButton = button.gameObject.AddComponent<TrainingButton>();
			Debug.Log($"[Training] ✓ Added TrainingButton component");
		}

		// Set the hit callback with sprites
		trainingButton.SetCallback(onHit, buttonTag, CommonBtnSprite, CommonDefSprite);

		// Set initial appearance
		bool isButtonActive = (buttonTag == "STATIC_TARGET" || buttonTag == "EASY");
		UpdateButtonAppearance(button, buttonTag, isButtonActive);

		// Setup collider for shooting
		SetupButtonCollider(button);

		Debug.Log($"[Training] ✅ Button '{buttonTag}' is now SHOOTABLE!");
	}

	/// <summary>
	/// Setup MESH COLLIDER for button so bullets can detect button shapes
	/// </summary>
	private void SetupButtonCollider(UnityEngine.UI.Button button) {
		if (button == null) {
			Debug.LogError($"[Training] 🔴 CRITICAL: Button is NULL in SetupButtonCollider!");
			return;
		}

		Debug.Log($"[Training] 🔧 Setting up MESH collider for button: {button.gameObject.name}");

		// STEP 1: Completely remove any old BoxColliders
		BoxCollider boxCol = button.GetComponent<BoxCollider>();
		if (boxCol != null) {
			// Removed immediately rather than at the end of the frame, so the button never carries
			// both the old box and the new mesh collider at once.
			DestroyImmediate(boxCol);
			Debug.Log($"[Training] ✓ Removed old BoxCollider");
		}

		// STEP 2: Add MeshCollider if missing
		MeshCollider meshCol = button.GetComponent<MeshCollider>();
		if (meshCol == null) {
			meshCol = button.gameObject.AddComponent<MeshCollider>();
			Debug.Log($"[Training] ✓ Added MeshCollider to {button.gameObject.name}");
		}

		// STEP 3: Get button RectTransform to read size
		RectTransform buttonRect = button.GetComponent<RectTransform>();
		if (buttonRect == null) {
			Debug.LogError($"[Training] 🔴 No RectTransform found on {button.gameObject.name}!");
			return;
		}

		// Get button size in pixels (raw rect dimensions)
		Vector2 buttonSizePixels = buttonRect.rect.size;
		Debug.Log($"[Training] 📏 Button rect size (pixels): {buttonSizePixels}");

		// Create simple manual mesh (BYPASSING UI MASKS COMPLETELY!)
		Mesh boxMesh = new Mesh();
		boxMesh.name = "ButtonMesh_" + button.gameObject.name;

		// 1 pixel = 0.01 world units (100 pixels = 1 unit)
		float scaleWidth = buttonSizePixels.x / 100f;
		float scaleHeight = buttonSizePixels.y / 100f;

		// Make Z very thick (0.5 units = 50 pixels in depth!) to guarantee bullet detection  
		float zDepth = 0.5f;

		// MANUAL MESH CREATION - bypasses GetWorldCorners and Image RaycastTarget!
		Vector3[] vertices = new Vector3[]
		{
			// Front face (Z negative)
			new Vector3(-scaleWidth/2, -scaleHeight/2, -zDepth/2),  // 0: bottom-left-front
			new Vector3(scaleWidth/2, -scaleHeight/2, -zDepth/2),   // 1: bottom-right-front
			new Vector3(scaleWidth/2, scaleHeight/2, -zDepth/2),    // 2: top-right-front
			new Vector3(-scaleWidth/2, scaleHeight/2, -zDepth/2),   // 3: top-left-front

			// Back face (Z positive)
			new Vector3(-scaleWidth/2, -scaleHeight/2, zDepth/2),   // 4: bottom-left-back
			new Vector3(scaleWidth/2, -scaleHeight/2, zDepth/2),    // 5: bottom-right-back
			new Vector3(scaleWidth/2, scaleHeight/2, zDepth/2),     // 6: top-right-back
			new Vector3(-scaleWidth/2, scaleHeight/2, zDepth/2)     // 7: top-left-back
		};

		int[] triangles = new int[]
		{
			// Front face (2 triangles for rectangle)
			0, 2, 1, 0, 3, 2,

			// Back face (2 triangles for rectangle) - REVERSED winding order
			4, 5, 6, 4, 6, 7,

			// Left face (2 triangles for rectangle)
			0, 4, 3, 3, 4, 7,

			// Right face (2 triangles for rectangle)
			1, 2, 5, 5, 2, 6,

			// Top face (2 triangles for rectangle)
			3, 7, 2, 2, 7, 6,

			// Bottom face (2 triangles for rectangle)
			0, 1, 4, 4, 1, 5
		};

		boxMesh.vertices = vertices;
		boxMesh.triangles = triangles;
		boxMesh.RecalculateNormals();

		// STEP 4: Assign mesh to MeshCollider and configure it
		meshCol.sharedMesh = null;
		meshCol.sharedMesh = boxMesh;
		meshCol.convex = false;
		meshCol.isTrigger = true;

		Debug.Log($"[Training] 📦 MeshCollider configured: Size=({scaleWidth:F2}, {scaleHeight:F2}, {zDepth:F2}), Convex=false, IsTrigger=true");

		// Verify
		MeshCollider verifyMesh = button.GetComponent<MeshCollider>();
		if (verifyMesh != null && verifyMesh.sharedMesh != null) {
			Debug.Log($"[Training] ✅ MeshCollider VERIFIED on {button.gameObject.name}");
		} else {
			Debug.LogError($"[Training] 🔴 ERROR: MeshCollider verification FAILED for {button.gameObject.name}");
		}
	}

	/// <summary>
	/// Update button appearance to show selection state
	/// </summary>
	private void UpdateButtonAppearance(UnityEngine.UI.Button button, string buttonTag, bool isActive) {
		if (button == null) return;
		
		UnityEngine.UI.Image buttonImage = button.GetComponent<UnityEngine.UI.Image>();
		UnityEngine.UI.Text buttonText = button.GetComponentInChildren<UnityEngine.UI.Text>();

		// SPECIAL HANDLING FOR START/STOP BUTTON (does NOT use sprites!)
		if (buttonTag == "START_STOP") {
			// Update START_STOP button image color ONLY (no sprite swap)
			if (buttonImage != null) {
				buttonImage.color = isActive ? startActiveColor : startInactiveColor;
			}
			
			// Update START_STOP button text: Show "СТОП" when training is ACTIVE, "СТАРТ" when INACTIVE
			if (StartStopButtonText != null) {
				StartStopButtonText.text = isActive ? "СТОП" : "СТАРТ";
				StartStopButtonText.color = buttonTextColor;
			}
			
			return; // Exit early - no sprite or text swapping for START_STOP button
		}

		// FOR ALL OTHER BUTTONS (Armor, Difficulty, Target Type):
		// Update button image sprite and color
		if (buttonImage != null) {
			buttonImage.sprite = isActive ? CommonBtnSprite : CommonDefSprite;
			buttonImage.color = isActive ? new UnityEngine.Color(1f, 1f, 1f, 1f) : new UnityEngine.Color(123f/255f, 123f/255f, 123f/255f, 1f);
		}

		// Update button text color with default font
		if (buttonText != null && buttonTag != "ARMOR") {
			buttonText.color = isActive ? new UnityEngine.Color(0f, 0f, 0f, 1f) : new UnityEngine.Color(200f/255f, 200f/255f, 200f/255f, 1f);
			
			// Update text content for specific buttons
			if (buttonTag == "STATIC_TARGET") {
				buttonText.text = "СТАТИЧ.";
			} else if (buttonTag == "MOVING_TARGET") {
				buttonText.text = "ПОДВИЖ.";
			} else if (buttonTag == "EASY") {
				buttonText.text = "ЛЕГКО";
			} else if (buttonTag == "MEDIUM") {
				buttonText.text = "СРЕДНИЙ";
			} else if (buttonTag == "HARD") {
				buttonText.text = "СЛОЖНО";
			}
		}
	}

	public void ToggleTraining() {
		Debug.Log("[Training] 💥💥💥 BUTTON HIT! ToggleTraining() CALLED BY SHOOTING 💥💥💥");
		// All players can toggle training session
		// But actual spawning only happens on MasterClient
		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_ToggleTraining", NetworkTargets.AllBuffered);
			Debug.Log("[Training] RPC sent to all players");
		} else {
			Debug.LogWarning("[Training] NetworkView not ready, executing locally only");
			RPC_ToggleTraining();
		}
	}

	[NetworkRpc]
	private void RPC_ToggleTraining() {
		// This flips the flag rather than setting it, so a client stays in step only if it
		// receives every toggle, buffered ones included, in order.
		isTrainingActive = !isTrainingActive;

		Debug.Log($"[Training] Training toggled: {(isTrainingActive ? "🔴 ON" : "🟢 OFF")}");

		// Update START button visual state
		UpdateButtonAppearance(StartStopButton, "START_STOP", isTrainingActive);

		if (isTrainingActive) {
			Debug.Log("[Training] ===== CALLING StartTraining() =====");
			StartTraining();
		} else {
			Debug.Log("[Training] ===== CALLING StopTraining() =====");
			StopTraining();
		}
	}

	private void StartTraining() {
		Debug.Log("[Training] ★★★★★★★★★★ SESSION STARTED ★★★★★★★★★★");
		Debug.Log($"[Training] Current Difficulty: {currentDifficulty}");
		Debug.Log($"[Training] Target Type: {nextTargetType}");
		Debug.Log($"[Training] Armor: {(enableArmor ? "ENABLED" : "DISABLED")}");

		// The session clock starts before the countdown, so the time shown includes the 3 ×
		// CountdownInterval seconds (3 s by default) before any target spawns.
		sessionStartTime = Time.time;
		totalDamageDealt = 0;
		targetsDestroyed = 0;

		// Mannequins are spawned after the countdown finishes

		UpdateStartStopButton();

		// Keep mannequin ACTIVE during training so we can see it
		if (DummyParent != null) {
			DummyParent.gameObject.SetActive(true);
			Debug.Log("[Training] ✓ Mannequin enabled!");
		}
		
		// START COUNTDOWN BEFORE SPAWNING!
		StartCoroutine(CountdownRoutine());
	}

	/// <summary>
	/// If training is stopped mid-countdown, this coroutine still runs to the end. The spawn loop
	/// it then starts exits at once because isTrainingActive is false.
	/// </summary>
	private IEnumerator CountdownRoutine() {
		totalDamageDealt = 0;
		targetsDestroyed = 0;
		isCountingDown = true;
		
		Debug.Log("[Training] 3️⃣2️⃣1️⃣ COUNTDOWN STARTED!");

		// Countdown for 3, 2, 1 - countdown sound is broadcast via RPC
		for (int i = 3; i >= 1; i--) {
			// Update display
			if (ScoreText != null) {
				ScoreText.text = i.ToString();
			}

			// Play countdown sound for everyone
			if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
				trainingPhotonView.RPC("RPC_PlayCountdownSound", NetworkTargets.AllBuffered);
			} else {
				RPC_PlayCountdownSound();
			}
			yield return new WaitForSeconds(CountdownInterval);
		}

		isCountingDown = false;
		
		// FINAL beep and go - broadcast to everyone
		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_PlayStartSound", NetworkTargets.AllBuffered);
		} else {
			RPC_PlayStartSound();
		}

		Debug.Log("[Training] ▶️ TRAINING SESSION BEGINS!");

		// NOW start spawn routine
		if (spawnCoroutine != null) {
			StopCoroutine(spawnCoroutine);
		}
		spawnCoroutine = StartCoroutine(SpawnMannequinsRoutine());
		Debug.Log("[Training] ✓ Spawn routine started!");
		Debug.Log("[Training] Ready to spawn targets...");
	}

	/// <summary>
	/// Add Rigidbody to mannequin so bullets can detect collider properly
	/// </summary>
	private void AddRigidbodyToMannequin(GameObject mannequin) {
		if (mannequin == null) return;

		Rigidbody rb = mannequin.GetComponent<Rigidbody>();
		if (rb == null) {
			rb = mannequin.AddComponent<Rigidbody>();
		}

		// Kinematic keeps physics from pushing or dropping the mannequin. It is moved only by
		// setting its transform position.
		rb.isKinematic = true;
		rb.useGravity = false;
		rb.constraints = RigidbodyConstraints.FreezeRotation;
		rb.mass = 80f;

		Debug.Log($"[Training] ✓ Added Rigidbody to {mannequin.name}");
	}

	/// <summary>
	/// Play 3D spawn sound at mannequin location using RPC for fair synchronization
	/// </summary>
	private void Play3DSpawnSound(Vector3 spawnPosition) {
		if (SpawnSound == null) {
			Debug.LogWarning("[Training] ⚠ SpawnSound is not assigned!");
			return;
		}

		// All clients play the same spawn sound via RPC, broadcast to everyone
		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_PlaySpawnSound", NetworkTargets.AllBuffered, spawnPosition);
		} else {
			RPC_PlaySpawnSound(spawnPosition);
		}
	}

	private void StopTraining() {
		Debug.Log("[Training] ========== SESSION STOPPED ==========");

		// Stop coroutine
		if (spawnCoroutine != null) {
			StopCoroutine(spawnCoroutine);
		}

		// Clear all targets
		ClearAllTargets();

		// Play stop sound
		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_PlayStopSound", NetworkTargets.AllBuffered);
		} else {
			RPC_PlayStopSound();
		}

		UpdateStartStopButton();
		UpdateStatusTexts();

		Debug.Log($"[Training] Session ended! Total damage: {totalDamageDealt}, Targets killed: {targetsDestroyed}");
	}

	private IEnumerator SpawnMannequinsRoutine() {
		Debug.Log($"[Training] Spawn routine STARTED! IsMasterClient: {MultiplayerNetwork.player.IsMasterClient}");
		
		// The loop re-reads isTrainingActive every second, so it ends within one tick of a stop
		// even without StopCoroutine.
		while (isTrainingActive) {
			// Only the MasterClient decides spawns; they are broadcast to everyone via RPC
			if (MultiplayerNetwork.player.IsMasterClient) {
				// Count active targets by type
				int staticCount = activeTargets.FindAll(t => t.type == TargetType.Static).Count;
				int movingCount = activeTargets.FindAll(t => t.type == TargetType.Moving).Count;

				// SPAWN LOGIC:
				// STATIC: Always spawn new target when destroyed (1 target max)
				// MOVING: Spawn all targets initially, then respawn when destroyed (infinite cycle)

				if (nextTargetType == TargetType.Static) {
					Debug.Log($"[Training] Checking STATIC targets... Active: {staticCount}, Max: {MaxStaticTargets}");
					// Static targets are not replaced on destruction. The master's next one-second
					// tick sees the count below MaxStaticTargets and spawns again.
					if (staticCount < MaxStaticTargets) {
						Debug.Log($"[Training] → Spawning STATIC target (MASTER)!");
						SpawnStaticTarget();
					}
				} else { // Moving
					Debug.Log($"[Training] Checking MOVING targets... Active: {movingCount}, Max: {MaxMovingTargets}");
					if (movingCount < MaxMovingTargets) {
						Debug.Log($"[Training] → Spawning MOVING target (MASTER)!");
						SpawnMovingTarget();

						// FIRST TIME ONLY: Spawn all remaining targets when training starts
						// This happens when movingCount was 0 (first spawn)
						if (movingCount == 0) {
							for (int i = 1; i < MaxMovingTargets; i++) {
								Debug.Log($"[Training] → Spawning MOVING target {i + 1}/{MaxMovingTargets} (MASTER)!");
								SpawnMovingTarget();
							}
						}
						// After that, main loop will spawn 1 new target as soon as one is destroyed
					}
				}
			} else {
				Debug.Log("[Training] Not MasterClient - waiting for spawn");
			}

			yield return new WaitForSeconds(1f); // Check for spawn every second
		}
		
		Debug.Log("[Training] Spawn routine STOPPED!");
	}

	private Vector3 GetRandomSpawnPosition() {
		// Random position within the spawn box
		float randomX = Random.Range(-SpawnSize.x / 2f, SpawnSize.x / 2f);
		float randomY = Random.Range(-SpawnSize.y / 2f, SpawnSize.y / 2f);
		float randomZ = Random.Range(-SpawnSize.z / 2f, SpawnSize.z / 2f);

		Vector3 randomOffset = new Vector3(randomX, randomY, randomZ);
		return SpawnCenter + randomOffset;
	}

	private void SpawnMannequin() {
		Debug.Log("[Training] ========== SPAWN MANNEQUIN CALLED ==========");

		if (MannequinPrefab == null || DummyParent == null) {
			Debug.LogError("[Training] ✗ MannequinPrefab or DummyParent not assigned!");
			return;
		}

		Debug.Log($"[Training] ✓ MannequinPrefab: {MannequinPrefab.name}");
		Debug.Log($"[Training] ✓ DummyParent: {DummyParent.name}");

		// DEACTIVATE the parent (hide the original prefab)
		if (DummyParent.gameObject.activeSelf) {
			DummyParent.gameObject.SetActive(false);
			Debug.Log("[Training] Original mannequin prefab hidden");
		}

		// Get random spawn position
		Vector3 spawnPosition = GetRandomSpawnPosition();

		// Create clone from prefab
		GameObject mannequinClone = Instantiate(MannequinPrefab, spawnPosition, Quaternion.identity);

		Debug.Log($"[Training] Mannequin GameObject created: {mannequinClone.name} at {spawnPosition}");

		// Track spawn
		TrainingTarget newTarget = new TrainingTarget {
			mannequin = mannequinClone,
			type = nextTargetType,
			spawnTime = Time.time,
			difficulty = currentDifficulty,
			hasArmor = enableArmor,
			health = 100f,
			maxHealth = 100f,
			isVisible = true
		};

		// Apply armor stats
		newTarget.armor = enableArmor ? ArmorEnabled : ArmorDisabled;
		newTarget.maxArmor = newTarget.armor;

		activeTargets.Add(newTarget);

		Debug.Log($"[Training] Target added to activeTargets. Total active: {activeTargets.Count}");

		// Start movement based on type
		if (newTarget.type == TargetType.Static) {
			newTarget.respawnCountdown = GetStaticRespawnTime();
			Debug.Log($"[Training] STATIC target - respawn in {newTarget.respawnCountdown}s");
		} else if (newTarget.type == TargetType.Moving) {
			StartCoroutine(MoveTargetRoutine(newTarget));
			Debug.Log($"[Training] MOVING target - movement coroutine started");
		}

		Debug.Log("[Training] ========== SPAWN COMPLETE ==========");
		Debug.Log($"[Training] Mannequin spawned at {spawnPosition}! Type: {newTarget.type}, Active: {activeTargets.Count}");
	}

	private Transform FindChildByName(Transform parent, string name) {
		Transform[] allChildren = parent.GetComponentsInChildren<Transform>();
		foreach (Transform child in allChildren) {
			if (child.name == name) {
				return child;
			}
		}
		Debug.LogWarning($"[Training] Part '{name}' not found in mannequin!");
		return null;
	}

	private void SpawnStaticTarget() {
		// The master rolls the position and sends it, so every client places the target at the same spot
		Vector3 spawnPosition = GetRandomSpawnPosition();
		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_SpawnStaticTarget", NetworkTargets.AllBuffered, spawnPosition);
		} else {
			RPC_SpawnStaticTarget(spawnPosition);
		}
	}

	private void SetMannequinLayer(GameObject mannequin, string layerName) {
		// Each clone gets a numbered name in spawn order. The damage, destroy and position RPCs look
		// targets up by name.
		mannequin.name = "DummyCharacter_Training_" + (mannequinSerial++);
		SetLayerRecursive(mannequin.transform, layerName);
	}

	private void SetLayerRecursive(Transform obj, string layerName) {
		obj.gameObject.layer = LayerMask.NameToLayer(layerName);
		foreach (Transform child in obj) {
			SetLayerRecursive(child, layerName);
		}
	}

	[NetworkRpc]
	private void RPC_SpawnStaticTarget(Vector3 spawnPosition) {
		Debug.Log("[Training] *** SPAWN STATIC TARGET CALLED ***");

		if (MannequinPrefab == null || DummyParent == null) {
			Debug.LogError("[Training] ✗ MannequinPrefab or DummyParent not assigned!");
			return;
		}

		// DEACTIVATE the parent (hide original prefab)
		if (DummyParent.gameObject.activeSelf) {
			DummyParent.gameObject.SetActive(false);
			Debug.Log("[Training] Original prefab hidden");
		}

		// Fix Y of the sent spawn position to 1
		spawnPosition.y = 1f;

		// Create mannequin with -90° rotation on Y axis (facing left)
		GameObject mannequinClone = Instantiate(MannequinPrefab, spawnPosition, Quaternion.Euler(0, -90, 0));
		mannequinClone.SetActive(true); // CRITICAL: Make sure clone is ACTIVE!

		Debug.Log($"[Training] ✓ Spawned STATIC mannequin at {spawnPosition} - ACTIVE={mannequinClone.activeSelf}, Rotation=-90°");

		// Set name and layer
		SetMannequinLayer(mannequinClone, "Default");

		// Add Rigidbody for better collider detection
		AddRigidbodyToMannequin(mannequinClone);

		// Play spawn sound in 3D space at mannequin location
		Play3DSpawnSound(spawnPosition);

		// Track spawn with static type
		TrainingTarget newTarget = new TrainingTarget {
			mannequin = mannequinClone,
			type = TargetType.Static,
			spawnTime = Time.time,
			difficulty = currentDifficulty,
			hasArmor = enableArmor,
			health = 100f,
			maxHealth = 100f,
			isVisible = true,
			respawnCountdown = GetStaticRespawnTime()
		};

		newTarget.armor = enableArmor ? ArmorEnabled : ArmorDisabled;
		newTarget.maxArmor = newTarget.armor;
		Debug.Log($"[Training] Armor: {newTarget.armor}");

		activeTargets.Add(newTarget);
		Debug.Log($"[Training] ✓✓✓ STATIC target spawned. Total active: {activeTargets.Count}");
	}

	private void SpawnMovingTarget() {
		// The master rolls the position and sends it, so every client places the target at the same spot
		Vector3 spawnPosition = GetRandomSpawnPosition();
		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_SpawnMovingTarget", NetworkTargets.AllBuffered, spawnPosition);
		} else {
			RPC_SpawnMovingTarget(spawnPosition);
		}
	}

	[NetworkRpc]
	private void RPC_SpawnMovingTarget(Vector3 spawnPosition) {
		Debug.Log("[Training] *** SPAWN MOVING TARGET CALLED ***");

		if (MannequinPrefab == null || DummyParent == null) {
			Debug.LogError("[Training] ✗ MannequinPrefab or DummyParent not assigned!");
			return;
		}

		// DEACTIVATE the parent (hide original prefab)
		if (DummyParent.gameObject.activeSelf) {
			DummyParent.gameObject.SetActive(false);
			Debug.Log("[Training] Original prefab hidden");
		}

		// Fix Y of the sent spawn position to 1
		spawnPosition.y = 1f;

		// Create mannequin with -90° rotation on Y axis (facing left)
		GameObject mannequinClone = Instantiate(MannequinPrefab, spawnPosition, Quaternion.Euler(0, -90, 0));
		mannequinClone.SetActive(true); // CRITICAL: Make sure clone is ACTIVE!

		Debug.Log($"[Training] ✓ Spawned MOVING mannequin at {spawnPosition} - ACTIVE={mannequinClone.activeSelf}, Rotation=-90°");

		// Set name and layer
		SetMannequinLayer(mannequinClone, "Default");

		// Add Rigidbody for better collider detection
		AddRigidbodyToMannequin(mannequinClone);

		// Play spawn sound in 3D space at mannequin location
		Play3DSpawnSound(spawnPosition);

		// Track spawn with moving type
		TrainingTarget newTarget = new TrainingTarget {
			mannequin = mannequinClone,
			type = TargetType.Moving,
			spawnTime = Time.time,
			difficulty = currentDifficulty,
			hasArmor = enableArmor,
			health = 100f,
			maxHealth = 100f,
			isVisible = true
		};

		newTarget.armor = enableArmor ? ArmorEnabled : ArmorDisabled;
		newTarget.maxArmor = newTarget.armor;
		Debug.Log($"[Training] Armor: {newTarget.armor}");

		// Set animator based on target type
		newTarget.animator = mannequinClone.GetComponent<Animator>();
		newTarget.currentAnimationState = IdleAnimationState;
		newTarget.isRun = false;

		// IMPORTANT: Each moving target MUST use its own animator instance (clone animator)
		if (newTarget.animator != null) {
			Debug.Log($"[Training] ✓ Found Animator on moving target CLONE: {newTarget.animator.gameObject.name}");
			// Reset isRun to false at spawn
			newTarget.animator.SetBool("isRun", false);
		} else {
			Debug.LogWarning($"[Training] ⚠ No Animator found on {mannequinClone.name}");
		}

		activeTargets.Add(newTarget);

		// Start movement routine for moving targets
		StartCoroutine(MoveTargetRoutine(newTarget));

		Debug.Log($"[Training] ✓✓✓ MOVING target spawned. Total active: {activeTargets.Count}");
	}

	private IEnumerator MoveTargetRoutine(TrainingTarget target) {
		// Speed is read once per target, so a difficulty change affects only targets spawned
		// afterwards.
		float moveSpeed = GetMovingTargetSpeed();
		int direction = Random.value > 0.5f ? 1 : -1;

		// Each moving phase lasts 1.5–3.5 s and each pause 0.5–1.5 s. Both are re-rolled whenever
		// their phase begins.
		float moveTime = Random.Range(1.5f, 3.5f); // Seconds per movement
		float stayTime = Random.Range(0.5f, 1.5f); // Seconds to stay (if random)

		float cycleTimer = 0f;
		bool isMoving = true;

		Debug.Log($"[Training] ★ MoveTargetRoutine STARTED for {target.mannequin.name}");
		Debug.Log($"[Training]   moveSpeed={moveSpeed}, direction={direction}, moveTime={moveTime:F2}s, stayTime={stayTime:F2}s, isMoving={isMoving}");

		// START ANIMATION - Direct on this specific mannequin's animator
		if (target.animator != null) {
			target.animator.SetBool("isRun", true);
			target.isRun = true;
			target.currentAnimationState = RunAnimationState;
			Debug.Log($"[Training] ▶ Starting RUN animation on {target.mannequin.name}, direction={direction}");
		}

		// Set mannequin scale based on direction (use localScale to preserve rotation -90)
		UpdateMannequinScale(target, direction);

		// Get root bone
		Transform rootBone = target.animator != null ? target.animator.GetBoneTransform(HumanBodyBones.Hips) : null;
		if (rootBone == null) {
			// Fallback: try to find it by name if not found via GetBoneTransform
			rootBone = target.mannequin.transform.Find("mixamorig:Hips");
		}
		Debug.Log($"[Training] rootBone found: {(rootBone != null ? rootBone.name : "NULL")}");

		// Track entire cycle until target stops existing or is destroyed
		int frameCount = 0;
		Debug.Log($"[Training] BEFORE WHILE LOOP:");
		Debug.Log($"[Training]   target.mannequin != null: {target.mannequin != null}");
		Debug.Log($"[Training]   activeTargets.Contains(target): {activeTargets.Contains(target)}");
		Debug.Log($"[Training]   target.isVisible: {target.isVisible}");
		Debug.Log($"[Training]   All conditions true: {target.mannequin != null && activeTargets.Contains(target) && target.isVisible}");

		// The loop ends once the mannequin is destroyed, removed from activeTargets, or hidden.
		// The null check relies on Unity's overloaded comparison for destroyed objects.
		while (target.mannequin != null && activeTargets.Contains(target) && target.isVisible) {
			frameCount++;
			cycleTimer += Time.deltaTime;

			// Check if it's time to switch between moving and staying
			float phaseChangeTime = isMoving ? moveTime : stayTime;

			if (frameCount <= 5) {
				Debug.Log($"[Training] FRAME {frameCount}: Target={target.mannequin.name}, isMoving={isMoving}, cycleTimer={cycleTimer:F3}, changeTime={phaseChangeTime:F2}, moveSpeed={moveSpeed}");
			}

			if (cycleTimer >= phaseChangeTime) {
				isMoving = !isMoving;
				cycleTimer = 0f;

				Debug.Log($"[Training] MODE CHANGED: isMoving now = {isMoving}");

				if (isMoving) {
					// Switching to MOVING (Run animation)
					direction *= -1; // Reverse direction
					moveTime = Random.Range(1.5f, 3.5f); // Reset move time

					// Update scale based on new direction
					UpdateMannequinScale(target, direction);

					if (target.animator != null) {
						target.animator.SetBool("isRun", true);
						target.isRun = true;
						target.currentAnimationState = RunAnimationState;
						Debug.Log($"[Training] ▶ Resuming RUN after {stayTime:F2}s, direction={direction}, newMoveTime={moveTime:F2}s, isRun={target.isRun}");
					}
				} else {
					// Switching to STAYING (Idle animation)
					stayTime = Random.Range(0.5f, 1.5f); // Reset stay time

					if (target.animator != null) {
						target.animator.SetBool("isRun", false);
						target.isRun = false;
						target.currentAnimationState = IdleAnimationState;
						Debug.Log($"[Training] ⏸ Stopping, standing for {stayTime:F2}s, isRun={target.isRun}");
					}
				}
			}

			// Move only if in moving phase
			if (isMoving) {
				// With the −90° Y spawn rotation, transform.right lies along world Z, so targets
				// slide along Z. Negative localScale.x mirrors the model but does not change
				// transform.right.
				Vector3 moveDist = target.mannequin.transform.right * moveSpeed * direction * Time.deltaTime;
				Vector3 newPos = target.mannequin.transform.position + moveDist;

				if (frameCount <= 10) {
					Debug.Log($"[Training] MOVE FRAME {frameCount}: {target.mannequin.name} | moveSpeed={moveSpeed} | direction={direction} | currentPos={target.mannequin.transform.position} | newPos={newPos}");
				}

				// Check bounds
				Vector3 scaleWithDouble = SpawnSize * 2f;
				float xRight = SpawnCenter.x + (scaleWithDouble.x / 2f);
				float xLeft = SpawnCenter.x - (scaleWithDouble.x / 2f);
				float zFront = SpawnCenter.z + (scaleWithDouble.z / 2f);
				float zBack = SpawnCenter.z - (scaleWithDouble.z / 2f);

				// A step that would leave the bounds is not applied. Direction flips and the
				// target stays put for that frame.
				if (newPos.x >= xLeft && newPos.x <= xRight && newPos.z >= zBack && newPos.z <= zFront) {
					// Apply movement
					target.mannequin.transform.position = newPos;

					// Sync across network every few frames (only from Master to avoid spam)
					if (Time.frameCount % 5 == 0 && trainingPhotonView != null && trainingPhotonView.viewID > 0 && MultiplayerNetwork.player.IsMasterClient) {
						trainingPhotonView.RPC("RPC_UpdateMannequinPosition", NetworkTargets.Others, target.mannequin.name, newPos);
					}
				} else {
					// Hit boundary, reverse direction
					direction *= -1;

					// Update scale to opposite direction
					UpdateMannequinScale(target, direction);

					Debug.Log($"[Training] ⚠ Hit boundary! Changing direction to {direction}");
				}
			} else {
				if (frameCount <= 10) {
					Debug.Log($"[Training] NOT MOVING FRAME {frameCount}: isMoving={isMoving}, cycleTimer={cycleTimer:F3}, changeTime={phaseChangeTime:F2}");
				}
			}

			yield return null; // Wait for next frame
		}

		// Target was destroyed, stop animation
		if (target.animator != null && target.mannequin != null) {
			target.animator.SetBool("isRun", false);
			target.isRun = false;
			target.currentAnimationState = IdleAnimationState;
			Debug.Log($"[Training] ⏸ Target destroyed - playing final IDLE");
		}
	}

	/// <summary>
	/// Update mannequin scale based on movement direction
	/// Direction: -1 → scaleX = 1, 1 → scaleX = -1
	/// Uses localScale to preserve rotation -90
	/// </summary>
	private void UpdateMannequinScale(TrainingTarget target, int direction) {
		if (target == null || target.mannequin == null) return;

		Vector3 scale = target.mannequin.transform.localScale;

		// direction == -1 → scaleX = 1 (normal facing)
		// direction == 1 → scaleX = -1 (flipped)
		scale.x = (direction == -1) ? 1f : -1f;

		target.mannequin.transform.localScale = scale;
		Debug.Log($"[Training] Mannequin scale updated: direction={direction}, scaleX={scale.x}");
	}

	private bool IsPositionWithinBounds(Vector3 pos) {
		float xRight = SpawnCenter.x + (SpawnSize.x / 2f);
		float xLeft = SpawnCenter.x - (SpawnSize.x / 2f);
		float zFront = SpawnCenter.z + (SpawnSize.z / 2f);
		float zBack = SpawnCenter.z - (SpawnSize.z / 2f);

		return pos.x >= xLeft && pos.x <= xRight && pos.z >= zBack && pos.z <= zFront;
	}

	private void HandleTargetDetection() {
		// Called when player shoots
		// Uses raycast to detect mannequin hits
		if (!isTrainingActive) {
			return;
		}

		if (Camera.main == null) {
			Debug.LogError("[Training] ✗ Camera.main is NULL! Cannot perform raycast!");
			return;
		}

		RaycastHit hit;
		if (Physics.Raycast(Camera.main.transform.position, Camera.main.transform.forward, out hit, 1000f)) {
			// Skip buttons (TrainingButton components handled separately)
			if (hit.collider.GetComponent<TrainingButton>() != null) {
				Debug.Log("[Training] ℹ Hit a button - skipping");
				return;
			}

			// Skip Canvas/UI elements
			if (hit.collider.GetComponent<Canvas>() != null || hit.transform.name.Contains("Canvas")) {
				Debug.Log("[Training] ℹ Hit Canvas/UI - no bullet hole spawned");
				return;
			}

			Debug.Log($"[Training] ✓ RAYCAST HIT!");
			Debug.Log($"[Training]   Hit object: {hit.collider.gameObject.name}");
			Debug.Log($"[Training]   Hit collider type: {hit.collider.GetType().Name}");
			Debug.Log($"[Training]   Hit distance: {hit.distance:F2}");

			// Check if we hit a target
			TrainingTarget hitTarget = GetTargetFromHit(hit.collider.gameObject);
			if (hitTarget != null) {
				Debug.Log($"[Training] ✓✓✓ TARGET IDENTIFIED! ✓✓✓");
				Debug.Log($"[Training]     Mannequin: {hitTarget.mannequin.name}");
				Debug.Log($"[Training]     Type: {hitTarget.type}");
				Debug.Log($"[Training]     Visible: {hitTarget.isVisible}");
				Debug.Log($"[Training]     Health: {hitTarget.health}/{hitTarget.maxHealth}");
				Debug.Log($"[Training]     Armor: {hitTarget.armor}");
				// Pass the actual hit GameObject for damage calculation (Head = 4x damage)
				OnTargetHit(hitTarget, hit.point, hit.normal, hit.collider.gameObject);
				Debug.Log($"[Training] ✓ Damage applied to target!");
			} else {
				Debug.Log($"[Training] ✗ Hit object is NOT a training target");
				Debug.Log($"[Training]   Hit object: {hit.collider.gameObject.name}");
				Debug.Log($"[Training]   Parents checked, but no match found");
			}
		} else {
			Debug.Log("[Training] ✗ RAYCAST MISSED - no hit detected!");
		}
	}

	/// <summary>
	/// Find training target from hit object
	/// </summary>
	private TrainingTarget GetTargetFromHit(GameObject hitObject) {
		// Debug: Log what we're searching for
		if (PlayerInputManager.PcMouseButtonDown(0)) {
			Debug.Log($"[Training] GetTargetFromHit() called with: {hitObject.name}");
			Debug.Log($"[Training] Searching among {activeTargets.Count} active targets...");
		}

		foreach (TrainingTarget target in activeTargets) {
			if (target.mannequin == null) {
				if (PlayerInputManager.PcMouseButtonDown(0)) {
					Debug.LogWarning($"[Training] ✗ Target mannequin is null!");
				}
				continue;
			}

			// Check various hierarchy relationships
			bool directMatch = target.mannequin == hitObject;
			// IsChildOf is true for the transform itself too. This test matches when the hit
			// object is the mannequin or one of its ancestors, and the next test matches when it
			// is the mannequin or one of its descendants.
			bool hitChildOfMannequin = target.mannequin.transform.IsChildOf(hitObject.transform);
			bool mannequinChildOfHit = hitObject.transform.IsChildOf(target.mannequin.transform);

			if (PlayerInputManager.PcMouseButtonDown(0)) {
				Debug.Log($"[Training]   Checking target {target.mannequin.name}:");
				Debug.Log($"[Training]     Direct match: {directMatch}");
				Debug.Log($"[Training]     Hit is child of mannequin: {hitChildOfMannequin}");
				Debug.Log($"[Training]     Mannequin is parent of hit: {mannequinChildOfHit}");
			}

			// Only accept if it's a direct match or actual parent-child relationship
			if (directMatch || hitChildOfMannequin || mannequinChildOfHit) {
				if (PlayerInputManager.PcMouseButtonDown(0)) {
					Debug.Log($"[Training] ✓✓✓ FOUND TARGET!");
					Debug.Log($"[Training]     Mannequin: {target.mannequin.name}");
					Debug.Log($"[Training]     Type: {target.type}");
					Debug.Log($"[Training]     Visible: {target.isVisible}");
					Debug.Log($"[Training]     Health: {target.health}");
				}
				return target;
			}
		}

		if (PlayerInputManager.PcMouseButtonDown(0)) {
			Debug.Log($"[Training] ✗ No target found for hit object: {hitObject.name}");
		}

		return null;
	}

	/// <summary>
	/// Spawn bullet hole at hit position/normal
	/// </summary>
	private void SpawnBulletHole(Vector3 hitPoint, Vector3 hitNormal, GameObject hitObject) {
		if (BulletHolePrefab == null) {
			Debug.LogWarning("[Training] ⚠ BulletHolePrefab is not assigned in Inspector!");
			return;
		}

		// Create bullet hole at impact point
		GameObject bulletHole = Instantiate(BulletHolePrefab, hitPoint, Quaternion.identity);

		// Rotate to align with surface normal
		bulletHole.transform.rotation = Quaternion.LookRotation(hitNormal);

		// Attach to hit object for automatic cleanup when mannequin destroyed
		if (hitObject != null) {
			// Parenting makes the hole follow a moving target and go away with the mannequin.
			bulletHole.transform.SetParent(hitObject.transform);
			Debug.Log($"[Training] ✓ Bullet hole spawned at {hitPoint} and parented to {hitObject.name}");
		} else {
			Debug.Log($"[Training] ✓ Bullet hole spawned at {hitPoint} (not parented)");
		}
	}

	private void OnTargetHit(TrainingTarget target, Vector3 hitPoint, Vector3 hitNormal, GameObject hitObject) {
		if (target == null || target.mannequin == null) {
			Debug.LogError("[Training] OnTargetHit called with null target!");
			return;
		}

		Debug.Log($"[Training] === HIT REGISTERED === Position: {hitPoint}");

		// Spawn bullet hole at exact hit point
		SpawnBulletHole(hitPoint, hitNormal, hitObject);

		// Get actual player damage from current weapon
		int damage = GetPlayerDamage();
		Debug.Log($"[Training] Weapon damage: {damage}");

		// Check if hit is on head (4x damage multiplier)
		if(hitObject != null) {
			if (hitObject.name.Contains("Head") || hitObject.name.Contains("head")) {
				// The multiplier is applied before armor. With no armor a 35 body shot takes 3
				// hits to clear 100 health (35, 70, 105), while a 140 headshot takes one. With
				// armor two headshots are needed (70 + 70).
				damage = damage * 4;
				Debug.Log($"[Training] 💥 HEADSHOT! Damage x4: {damage}");
			}
		}	

		// Apply armor absorption (any armor = 50% damage reduction)
		if (target.armor > 0) {
			// Halving still applies while armor is above zero, but armor only loses up to what it
			// has left. For example, a 35 hit with 100 armor absorbs 17.5, deals (int)17.5 = 17
			// and leaves 82.5 armor. A 140 headshot with 30 armor left deals 70 and drops armor to
			// 0.
			float armorAbsorption = damage * 0.5f; // 50% of damage absorbed
			float actualAbsorption = Mathf.Min(target.armor, armorAbsorption); // Can't absorb more than total armor

			target.armor -= actualAbsorption;
			// The cast truncates toward zero, so odd damage loses the half point: 35 becomes 17,
			// not 18.
			damage = (int)(damage - armorAbsorption); // Reduce damage by 50%

			Debug.Log($"[Training] Armor absorbed damage! Armor now: {target.armor}, Damage reduced by 50% to: {damage}");
		}

		// Apply remaining damage to health (over the network RPC_DamageTarget applies it)
		if (trainingPhotonView == null || trainingPhotonView.viewID <= 0) {
			target.health -= damage;
		}
		totalDamageDealt += damage;

		Debug.Log($"[Training] Damage: {damage}, Health: {target.health}/{target.maxHealth}, Total dealt: {totalDamageDealt}");

		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_DamageTarget", NetworkTargets.AllBuffered, target.mannequin.name, damage, target.armor);
		}

		// Check if destroyed
		if (target.health <= 0) {
			Debug.Log($"[Training] Target destroyed!");
			DestroyTarget(target);
		}
	}

	private void DestroyTarget(TrainingTarget target) {
		if (target == null || target.mannequin == null) {
			return;
		}

		if (trainingPhotonView != null && trainingPhotonView.viewID > 0) {
			trainingPhotonView.RPC("RPC_DestroyTarget", NetworkTargets.AllBuffered, target.mannequin.name);
		} else {
			RPC_DestroyTarget(target.mannequin.name);
		}
	}

	[NetworkRpc]
	private void RPC_DestroyTarget(string mannequinName) {
		TrainingTarget target = activeTargets.Find(t => t.mannequin != null && t.mannequin.name == mannequinName);

		if (target != null) {
			targetsDestroyed++;

			// FIRST: Remove all bullet holes and effects attached to mannequin
			if (target.mannequin != null) {
				// Find all children that are bullet holes, hit effects, or impact particles
				Transform[] allChildren = target.mannequin.GetComponentsInChildren<Transform>();
				foreach (Transform child in allChildren) {
					if (child.gameObject != null && child.parent != null) {
						// Destroy anything with "MetalImpact", "BulletHole", or particle child
						if (child.gameObject.name.Contains("MetalImpact") ||
							child.gameObject.name.Contains("BulletHole") ||
							child.GetComponent<ParticleSystem>() != null) {
							Destroy(child.gameObject);
						}
					}
				}

				// THEN: Destroy the mannequin itself
				Destroy(target.mannequin);
				Debug.Log($"[Training] ✓ Mannequin destroyed with all bullet holes");
			}

			// The entry is removed from the list while Destroy is still pending until frame end.
			// MoveTargetRoutine sees the removal through its Contains check.
			activeTargets.Remove(target);

			// Immediately spawn new MOVING target (replacement, not countdown)
			// This creates an infinite cycle: destroy -> spawn new -> destroy -> spawn new
			if (target.type == TargetType.Moving && isTrainingActive && MultiplayerNetwork.player.IsMasterClient) {
				SpawnMovingTarget(); // Directly spawn the next one
			}

			Debug.Log($"[Training] Target destroyed! Total destroyed: {targetsDestroyed}");
		}
	}

	[NetworkRpc]
	private void RPC_DamageTarget(string mannequinName, int damage, float armorNow) {
		TrainingTarget target = activeTargets.Find(t => t.mannequin != null && t.mannequin.name == mannequinName);
		if (target != null) {
			target.health -= damage;
			target.armor = armorNow; // Update armor from damage calculation
			Debug.Log($"[Training] RPC_DamageTarget: Health now {target.health}/{target.maxHealth}, Armor: {target.armor}");
		}
	}

	[NetworkRpc]
	private void RPC_PlayCountdownSound() {
		if (CountdownSound != null && audioSource != null) {
			audioSource.PlayOneShot(CountdownSound);
		}
	}

	[NetworkRpc]
	private void RPC_PlayStartSound() {
		if (StartSound != null && audioSource != null) {
			audioSource.PlayOneShot(StartSound);
		}
	}

	[NetworkRpc]
	private void RPC_PlayStopSound() {
		if (StopSound != null && audioSource != null) {
			audioSource.PlayOneShot(StopSound);
		}
	}

	[NetworkRpc]
	private void RPC_PlaySpawnSound(Vector3 spawnPosition) {
		if (SpawnSound == null) return;

		// Create temporary audio source at mannequin location for true 3D sound
		GameObject audioObj = new GameObject("SpawnSoundSource") {
			transform = { position = spawnPosition }
		};

		AudioSource tempAudio = audioObj.AddComponent<AudioSource>();
		tempAudio.clip = SpawnSound;
		// A spatialBlend of 1 makes the clip fully positional, so loudness depends on distance to
		// spawnPosition.
		tempAudio.spatialBlend = 1f; // 3D sound (full 3D)
		tempAudio.volume = 1f;
		tempAudio.Play();

		// The object is destroyed after one clip length; a SpawnSound with pitch below 1 would be
		// cut off.
		Destroy(audioObj, SpawnSound.length); // Cleanup after sound finishes
	}

	[NetworkRpc]
	private void RPC_SetDifficulty(int difficultyIndex) {
		currentDifficulty = (DifficultyLevel)difficultyIndex;

		Debug.Log($"[Training] ✓ Difficulty set to: {currentDifficulty} (synchronized across all clients)");

		// Update button appearances
		UpdateButtonAppearance(EasyButton, "EASY", currentDifficulty == DifficultyLevel.Easy);
		UpdateButtonAppearance(MediumButton, "MEDIUM", currentDifficulty == DifficultyLevel.Medium);
		UpdateButtonAppearance(HardButton, "HARD", currentDifficulty == DifficultyLevel.Hard);
	}

	[NetworkRpc]
	private void RPC_SetTargetType(int targetTypeIndex) {
		nextTargetType = (TargetType)targetTypeIndex;

		Debug.Log($"[Training] ✓ Target type set to: {nextTargetType} (synchronized across all clients)");

		// Update button appearances
		UpdateButtonAppearance(StaticTargetButton, "STATIC_TARGET", nextTargetType == TargetType.Static);
		UpdateButtonAppearance(MovingTargetButton, "MOVING_TARGET", nextTargetType == TargetType.Moving);
	}

	[NetworkRpc]
	private void RPC_UpdateMannequinPosition(string mannequinName, Vector3 newPosition) {
		// Find and update mannequin position on all clients
		TrainingTarget target = activeTargets.Find(t => t.mannequin != null && t.mannequin.name == mannequinName);
		if (target != null && target.mannequin != null) {
			target.mannequin.transform.position = newPosition;
		}
	}

	[NetworkRpc]
	private void RPC_UpdateMannequinAnimation(string mannequinName, bool isRunning) {
		// Find and update mannequin animation on all clients
		TrainingTarget target = activeTargets.Find(t => t.mannequin != null && t.mannequin.name == mannequinName);
		if (target != null && target.animator != null) {
			target.animator.SetBool("isRun", isRunning);
			target.isRun = isRunning;
		}
	}

	private void UpdateUI() {
		
		// Update timer
		if (!isCountingDown) {
			UpdateStatusTexts();
		}
	}

	private void UpdateStartStopButton() {
		if (StartStopButtonText != null) {
			StartStopButtonText.text = isTrainingActive ? "СТОП" : "СТАРТ";
		}
	}

	/// <summary>
	/// Called when player toggles armor on/off
	/// </summary>
	private void OnArmorToggled(bool enabled) {
		enableArmor = enabled;

		// Apply armor to all active targets
		foreach (TrainingTarget target in activeTargets) {
			target.hasArmor = enabled;
			target.armor = enabled ? ArmorEnabled : ArmorDisabled;
			target.maxArmor = target.armor;
		}

		UpdateStatusTexts();
		Debug.Log($"[Training] Armor: {(enabled ? "ENABLED (100)" : "DISABLED (0)")}");
	}

	private void ToggleArmor() {
		enableArmor = !enableArmor;
		OnArmorToggled(enableArmor);
	}

	private void SetDifficulty(DifficultyLevel difficulty) {
		currentDifficulty = difficulty;
		UpdateStatusTexts();
		Debug.Log($"[Training] Difficulty set to: {difficulty}");
	}

	private void UpdateStatusTexts() {
		// Update START button text (ONLY for START button, NOT Armor button)
		if (StartStopButtonText != null) {
			StartStopButtonText.text = isTrainingActive ? "СТОП" : "СТАРТ";
		}

		// Update Score/Status display with accumulated text
		if (ScoreText != null) {
			string status = "";

			if (isTrainingActive) {
				// Training is ACTIVE - show live session stats
				float sessionTime = Time.time - sessionStartTime;
				// Example: 125.7 s gives minutes 2 and seconds 5, shown as 02:05.
				int minutes = (int)(sessionTime / 60f);
				int seconds = (int)(sessionTime % 60f);

				string armorStatus = enableArmor ? "ВКЛ" : "ВЫКЛ";
				string targetTypeStatus = nextTargetType == TargetType.Static ? "СТАТИЧ" : "ПОДВИЖ";
				string difficultyLabel = currentDifficulty == DifficultyLevel.Easy ? "ЛЕГКО" :
										 (currentDifficulty == DifficultyLevel.Medium ? "СРЕДНИЙ" : "СЛОЖНО");

				// Show session stats: damage, time, kills, settings
				status = $"УРОН: {totalDamageDealt} | УБИТО: {targetsDestroyed} | " +
						 $"ВРЕМЯ: {minutes:00}:{seconds:00} | АКТИВНЫХ: {activeTargets.Count} | " +
						 $"БРОНЯ: {armorStatus} | РЕЖИМ: {targetTypeStatus} | СЛОЖНОСТЬ: {difficultyLabel}";
			} else {
				
				// After a stop this is written once by StopTraining and shows the length of the
				// last session. Before any session sessionStartTime is 0, so it shows 00:00.
				float sessionTime = sessionStartTime > 0 ? Time.time - sessionStartTime : 0f;
				int minutes = (int)(sessionTime / 60f);
				int seconds = (int)(sessionTime % 60f);

				string targetTypeStatus = nextTargetType == TargetType.Static ? "СТАТИЧ" : "ПОДВИЖ";
				string difficultyLabel = currentDifficulty == DifficultyLevel.Easy ? "ЛЕГКО" :
										 (currentDifficulty == DifficultyLevel.Medium ? "СРЕДНИЙ" : "СЛОЖНО");

				// Show session stats: damage, time, kills, settings
				status = $"СЕССИЯ ЗАВЕРШЕНА | ВРЕМЯ: {minutes:00}:{seconds:00} | УРОН: {totalDamageDealt} | " +
						 $"УБИТО: {targetsDestroyed} | РЕЖИМ: {targetTypeStatus} | СЛОЖНОСТЬ: {difficultyLabel}";
			}

			ScoreText.text = status;
		}
	}

	private void ClearAllTargets() {
		foreach (TrainingTarget target in activeTargets) {
			if (target.mannequin != null) {
				// Clones are instantiated without a parent, so they must be destroyed one by one;
				// destroying this object would not remove them.
				Destroy(target.mannequin);
			}
		}
		activeTargets.Clear();
	}

	// Difficulty-based health
	private int GetHealthForDifficulty(DifficultyLevel difficulty) {
		// Fixed 100% health for all difficulties
		return 100;
	}

	// Difficulty-based armor (returns ArmorDisabled if armor is off, ArmorEnabled if on)
	private int GetArmorForDifficulty(DifficultyLevel difficulty) {
		if (!enableArmor) {
			return ArmorDisabled;
		}
		// Return flat armor for all difficulties
		return ArmorEnabled;
	}

	// Static target respawn time based on difficulty
	private float GetStaticRespawnTime() {
		// Any value outside the three levels falls back to Medium.
		switch (currentDifficulty) {
			case DifficultyLevel.Easy:
				return EasyStaticRespawnTime;
			case DifficultyLevel.Medium:
				return MediumStaticRespawnTime;
			case DifficultyLevel.Hard:
				return HardStaticRespawnTime;
			default:
				return MediumStaticRespawnTime;
		}
	}

	// Moving target speed based on difficulty
	private float GetMovingTargetSpeed() {
		switch (currentDifficulty) {
			case DifficultyLevel.Easy:
				return EasyMovingSpeed;
			case DifficultyLevel.Medium:
				return MediumMovingSpeed;
			case DifficultyLevel.Hard:
				return HardMovingSpeed;
			default:
				return MediumMovingSpeed;
		}
	}

	// Get damage from current player weapon
	private int GetPlayerDamage() {
		// Get damage from current weapon via PlayerWeaponManager
		if (PlayerWeaponManager.instance == null) {
			Debug.LogWarning("[Training] PlayerWeaponManager.instance is null!");
			// 35 is used when there is no weapon manager, no current weapon, or no PlayerWeapon on
			// it.
			return 35; // Default damage
		}

		if (PlayerWeaponManager.instance.CurrentWeapon == null) {
			Debug.LogWarning("[Training] CurrentWeapon is null!");
			return 35; // Default damage
		}

		// Get the weapon component that has Damage field
		PlayerWeapon weapon = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>();
		if (weapon != null) {
			Debug.Log($"[Training] 🔫 Using weapon: {weapon.WeaponName}, Damage: {weapon.Damage}");
			return weapon.Damage;
		}

		Debug.LogWarning("[Training] Could not get PlayerWeapon component from CurrentWeapon!");
		return 35; // Default damage
	}

	/// <summary>
	/// This removes the scene-root clones when this component is torn down mid-session.
	/// </summary>
	private void OnDestroy() {
		if (isTrainingActive) {
			StopTraining();
		}
	}

	/// <summary>
	/// Called when player fires weapon
	/// </summary>
	public void OnWeaponFired() {
		// Check if we're shooting at a training button
		if (HandleButtonHits()) {
			return; // Button was hit, don't process as target
		}

		// Otherwise check for mannequin targets
		if (isTrainingActive) {
			Debug.Log("[Training] ★★★ WEAPON FIRED - Checking for training targets ★★★");
			HandleTargetDetection();
		}
	}

	/// <summary>
	/// Check whether the weapon barrel points at one of the training buttons
	/// </summary>
	private bool HandleButtonHits() {
		// The ray starts at whichever PlayerWeapon this scene search returns, not at the camera.
		// Button hits and mannequin hits therefore use different ray origins.
		PlayerWeapon weapon = FindAnyObjectByType<PlayerWeapon>();
		if (weapon == null || weapon.Weaponbarrel == null) {
			Debug.Log("[Training] ✗ Weapon or barrel is NULL!");
			return false;
		}

		// Barrel position and direction
		Vector3 rayStart = weapon.Weaponbarrel.position;
		Vector3 rayDirection = weapon.Weaponbarrel.forward;
		float maxDistance = 1000f;

		// List of all main menu buttons to check
		UnityEngine.UI.Button[] mainButtons = new UnityEngine.UI.Button[] {
			StartStopButton,
			StaticTargetButton,
			MovingTargetButton,
			ArmorButton,
			EasyButton,
			MediumButton,
			HardButton
		};

		Debug.Log($"[Training] 🎯 Checking {mainButtons.Length} main buttons by RectTransform...");

		// Buttons are tested in the array order above, and the first match fires and ends the
		// shot.
		foreach (var btn in mainButtons) {
			if (btn == null) continue;
			
			TrainingButton trainingBtn = btn.GetComponent<TrainingButton>();
			if (trainingBtn == null) continue;

			RectTransform rt = btn.GetComponent<RectTransform>();
			if (rt == null) continue;

			Vector3 targetCenter = btn.transform.position;
			Vector3 toTarget = targetCenter - rayStart;

			// 1. Distance to button's center
			float distanceToTarget = Vector3.Distance(rayStart, targetCenter);

			// 2. Dot product to ensure we're pointing towards it (half plane test)
			if (Vector3.Dot(rayDirection, toTarget.normalized) < 0.9f) continue;

			Vector3[] corners = new Vector3[4];
			rt.GetWorldCorners(corners);
			Vector3 rectCenter = Vector3.Lerp(corners[0], corners[2], 0.5f);
			float width = Vector3.Distance(corners[0], corners[1]);
			float height = Vector3.Distance(corners[0], corners[3]);

			// 3. Cylinder test: Checks if the closest point on the forward ray is within the button's bounds
			// We project the vector to the target onto the bullet's ray
			float projectedDistance = Vector3.Dot(toTarget, rayDirection);
			Vector3 closestPointOnRay = rayStart + rayDirection * Mathf.Max(0f, projectedDistance);

			// Calculate distance from the ray's closest point to the center of the button rect
			float perpendicularDistance = Vector3.Distance(closestPointOnRay, rectCenter);
			
			// If the bullet passes within the button's size AND the button is within range, register it!
			float hitRadius = Mathf.Max(width, height) * 0.5f; // 0.5 to keep it fair to bounds

			if (perpendicularDistance < hitRadius && distanceToTarget < maxDistance) {
				Debug.Log($"[Training] 💥 BUTTON HIT: {btn.gameObject.name}! 💥");
				Debug.Log($"[Training]   Distance: {distanceToTarget:F2}, Button Size: {width:F2}x{height:F2}");
				trainingBtn.OnHit();
				return true;
			}
		}

		return false;
	}

	private void OnDrawGizmos() {
		Gizmos.color = new UnityEngine.Color(245f/255f, 165f/255f, 86f/255f, 0.2f);
		// Only the spawn box is drawn; moving targets may roam twice as far in x and z.
		Gizmos.DrawCube(SpawnCenter, SpawnSize);
		Gizmos.color = new UnityEngine.Color(245f/255f, 165f/255f, 86f/255f, 0.5f);
		DrawWireCube(SpawnCenter, SpawnSize);
	}

	private void OnDrawGizmosSelected() {
		Gizmos.color = new UnityEngine.Color(245f/255f, 165f/255f, 86f/255f, 0.4f);
		Gizmos.DrawCube(SpawnCenter, SpawnSize);
		Gizmos.color = new UnityEngine.Color(245f/255f, 165f/255f, 86f/255f, 1f);
		DrawWireCube(SpawnCenter, SpawnSize);
		Gizmos.DrawSphere(SpawnCenter, 0.3f);
	}

	private void DrawWireCube(Vector3 center, Vector3 size) {
		Vector3 halfSize = size / 2f;
		Vector3[] points = new Vector3[]
		{
			center + new Vector3(-halfSize.x, -halfSize.y, -halfSize.z),
			center + new Vector3(halfSize.x, -halfSize.y, -halfSize.z),
			center + new Vector3(halfSize.x, halfSize.y, -halfSize.z),
			center + new Vector3(-halfSize.x, halfSize.y, -halfSize.z),
			center + new Vector3(-halfSize.x, -halfSize.y, halfSize.z),
			center + new Vector3(halfSize.x, -halfSize.y, halfSize.z),
			center + new Vector3(halfSize.x, halfSize.y, halfSize.z),
			center + new Vector3(-halfSize.x, halfSize.y, halfSize.z)
		};

		Gizmos.DrawLine(points[0], points[1]);
		Gizmos.DrawLine(points[1], points[2]);
		Gizmos.DrawLine(points[2], points[3]);
		Gizmos.DrawLine(points[3], points[0]);
		Gizmos.DrawLine(points[4], points[5]);
		Gizmos.DrawLine(points[5], points[6]);
		Gizmos.DrawLine(points[6], points[7]);
		Gizmos.DrawLine(points[7], points[4]);
		Gizmos.DrawLine(points[0], points[4]);
		Gizmos.DrawLine(points[1], points[5]);
		Gizmos.DrawLine(points[2], points[6]);
		Gizmos.DrawLine(points[3], points[7]);
	}

	[System.Serializable]
	public enum DifficultyLevel {
		Easy,
		Medium,
		Hard
	}

	[System.Serializable]
	public enum TargetType {
		Static,
		Moving
	}

	[System.Serializable]
	public class TrainingTarget {
		public GameObject mannequin;
		public TargetType type;
		public float health = 100f;
		public float maxHealth = 100f;
		public bool hasArmor;
		public float armor = 0f;
		public float maxArmor = 0f;
		public int damageDealt = 0;
		public float spawnTime;
		public DifficultyLevel difficulty;
		public float respawnCountdown = 0f;
		public bool isVisible = true;
		public Animator animator;
		public bool isRun = false;
		public string currentAnimationState = "Idle";
	}
}

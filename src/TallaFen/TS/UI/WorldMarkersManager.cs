/*
 * Draws screen-space markers over teammates, enemies under the crosshair and nearby dropped
 * weapons, using pooled view clones parented under one RectTransform area. LateUpdate first picks
 * a camera. On a throttled unscaled-time interval, RebuildTargets fills the player and weapon
 * target maps and releases views whose key has no target. Every frame, ApplySmoothMarkers projects
 * each target into the area, eases its position and shows or hides the bound view. Markers are
 * keyed by an integer player id or a drop id string, and their view bindings and smoothed
 * positions live in parallel dictionaries. Spawn and respawn events reset that state and start a
 * coroutine that waits for a usable camera before forcing one rebuild.
 */
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.UI
{
	/// <summary>
	/// Acts as a scene singleton through Instance; any later copy destroys its own GameObject in
	/// Awake.
	/// </summary>
	public class WorldMarkersManager : MonoBehaviour
	{
		/// <summary>
		/// Parent of every marker view and the rectangle that targets are projected into and
		/// clamped to. Awake falls back to this object's RectTransform when it is unset.
		/// </summary>
		[SerializeField]
		private RectTransform _markerArea;

		[SerializeField]
		private PlayerMarkerView _playerTemplate;

		[SerializeField]
		private WeaponMarkerView _weaponTemplate;

		/// <summary>
		/// Viewport-centre ray. BuildPlayerTargetMap recomputes it once per rebuild, and
		/// CrosshairRayHitsPlayer reads it during that same pass.
		/// </summary>
		private Ray _centerAimRay;

		/// <summary>
		/// Camera used for projection, distances and sight origins. EnsureCamera chooses it, and
		/// InvalidateAfterRespawn nulls it so that it is chosen again.
		/// </summary>
		private Camera _cam;

		private RectTransform _area;

		private Canvas _uiCanvas;

		/// <summary>
		/// Unscaled time at which LateUpdate next runs RebuildTargets; zero forces a rebuild on the
		/// next frame.
		/// </summary>
		private float _nextLogic;

		/// <summary>
		/// Unscaled time of the next PlayerStats scene scan, throttled separately from _nextLogic.
		/// </summary>
		private float _nextPlayerScan;

		/// <summary>
		/// Pixels kept between a marker's local position and each edge of the area's rect.
		/// </summary>
		private const float MarkerAreaPadding = 12f;

		/// <summary>
		/// Forces a player scan on the next rebuild whatever _nextPlayerScan says; it is set on
		/// respawn and when the network player count changes.
		/// </summary>
		private bool _forcePlayerScan;

		/// <summary>
		/// Running post-respawn coroutine, kept so that a new invalidation can stop it.
		/// </summary>
		private Coroutine _rebuildAfterInvalidate;

		public static WorldMarkersManager Instance { get; private set; }

		private void Awake()
		{
			if (WorldMarkersManager.Instance != null && WorldMarkersManager.Instance != this)
			{
				Object.Destroy(base.gameObject);
				return;
			}
			WorldMarkersManager.Instance = this;
			if (this._markerArea == null)
			{
				this._markerArea = base.GetComponent<RectTransform>();
			}
			// A zero local scale on the child canvas would draw nothing under it, so it is reset
			// to one.
			Canvas canvas = base.GetComponentInChildren<Canvas>(true);
			if (canvas != null)
			{
				if (canvas.transform.localScale == Vector3.zero)
				{
					canvas.transform.localScale = Vector3.one;
				}
				this._uiCanvas = canvas;
			}
			// DiscoverTemplates must run first, because it sets _area and the templates that
			// BuildPools requires.
			this.DiscoverTemplates();
			this.BuildPools();
		}

		/// <summary>
		/// Clears the static slot only when it points here, so a duplicate destroyed in Awake
		/// leaves the live instance registered.
		/// </summary>
		private void OnDestroy()
		{
			if (WorldMarkersManager.Instance == this)
			{
				WorldMarkersManager.Instance = null;
			}
			this.HideAll();
		}

		/// <summary>
		/// Fills unset templates from children, including inactive ones, then deactivates both so
		/// they serve only as clone sources.
		/// </summary>
		private void DiscoverTemplates()
		{
			if (this._playerTemplate == null)
			{
				this._playerTemplate = base.GetComponentInChildren<PlayerMarkerView>(true);
			}
			if (this._weaponTemplate == null)
			{
				this._weaponTemplate = base.GetComponentInChildren<WeaponMarkerView>(true);
			}
			if (this._playerTemplate != null)
			{
				this._playerTemplate.gameObject.SetActive(false);
			}
			if (this._weaponTemplate != null)
			{
				this._weaponTemplate.gameObject.SetActive(false);
			}
			// When there is no marker area, the player template's parent is used. _area can still
			// end up null, which makes BuildPools and LateUpdate do nothing.
			this._area = ((this._markerArea != null) ? this._markerArea : (this._playerTemplate?.transform.parent as RectTransform));
			if (this._uiCanvas == null && this._area != null)
			{
				this._uiCanvas = this._area.GetComponentInParent<Canvas>();
			}
		}

		/// <summary>
		/// Pre-creates the configured number of inactive views of each kind. The Rent methods add
		/// more later when all are in use.
		/// </summary>
		private void BuildPools()
		{
			if (this._area == null || this._playerTemplate == null || this._weaponTemplate == null)
			{
				return;
			}
			for (int i = 0; i < this._playerPoolSize; i++)
			{
				this._playerPool.Add(this.CreatePlayerMarker());
			}
			for (int j = 0; j < this._weaponPoolSize; j++)
			{
				this._weaponPool.Add(this.CreateWeaponMarker());
			}
		}

		private PlayerMarkerView CreatePlayerMarker()
		{
			// The clone is left inactive; the Rent methods treat an inactive view as free.
			PlayerMarkerView playerMarkerView = Object.Instantiate<PlayerMarkerView>(this._playerTemplate, this._area);
			playerMarkerView.gameObject.SetActive(false);
			return playerMarkerView;
		}

		private WeaponMarkerView CreateWeaponMarker()
		{
			WeaponMarkerView weaponMarkerView = Object.Instantiate<WeaponMarkerView>(this._weaponTemplate, this._area);
			weaponMarkerView.gameObject.SetActive(false);
			return weaponMarkerView;
		}

		/// <summary>
		/// With no usable camera every marker is hidden. Otherwise targets are rebuilt at most once
		/// per _logicInterval of unscaled time (0.12 s by default, roughly every seven frames at 60
		/// fps), while positions are eased every frame.
		/// </summary>
		private void LateUpdate()
		{
			if (this._area == null)
			{
				return;
			}
			if (!this.EnsureCamera())
			{
				this.DeactivateVisibleMarkers();
				return;
			}
			if (Time.unscaledTime >= this._nextLogic)
			{
				this._nextLogic = Time.unscaledTime + this._logicInterval;
				this.RebuildTargets();
			}
			this.ApplySmoothMarkers();
		}

		public void SetWeaponMarkerMaxDistance(float distance)
		{
			// Clamped to at least 1, so zero or negative input still lets drops within one unit
			// show.
			this._weaponMarkerMaxDistance = Mathf.Max(1f, distance);
		}

		private void OnEnable()
		{
			// Every player spawn or respawn triggers a full marker reset through
			// InvalidateAfterRespawn.
			EventManager.StartListening("OnPlayerRespawn", new UnityAction(this.OnPlayerLifecycleRefresh));
			EventManager.StartListening("OnPlayerSpawn", new UnityAction(this.OnPlayerLifecycleRefresh));
		}

		private void OnDisable()
		{
			EventManager.StopListening("OnPlayerRespawn", new UnityAction(this.OnPlayerLifecycleRefresh));
			EventManager.StopListening("OnPlayerSpawn", new UnityAction(this.OnPlayerLifecycleRefresh));
		}

		private void OnPlayerLifecycleRefresh()
		{
			this.InvalidateAfterRespawn();
		}

		/// <summary>
		/// Resets the camera, timers, targets, smoothed positions and player bindings, then
		/// restarts the ready-wait coroutine. Weapon views keep their drop bindings but lose their
		/// smoothed positions, so each drop that is still visible snaps to its new spot instead of
		/// easing.
		/// </summary>
		public void InvalidateAfterRespawn()
		{
			this._cam = null;
			this._nextLogic = 0f;
			this._nextPlayerScan = 0f;
			this._cachedPlayers = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
			this._playerSmoothPos.Clear();
			this._weaponSmoothPos.Clear();
			this._playerTargets.Clear();
			this._weaponTargets.Clear();
			this.ClearPlayerMarkerBindings();
			this._forcePlayerScan = true;
			// Stopping any earlier wait keeps a single coroutine running across back-to-back spawn
			// events.
			if (this._rebuildAfterInvalidate != null)
			{
				base.StopCoroutine(this._rebuildAfterInvalidate);
			}
			this._rebuildAfterInvalidate = base.StartCoroutine(this.RebuildAfterInvalidateWhenReady());
		}

		private void ClearPlayerMarkerBindings()
		{
			foreach (KeyValuePair<int, PlayerMarkerView> kvp in this._playerMarkers)
			{
				if (kvp.Value != null)
				{
					kvp.Value.SetActive(false);
				}
			}
			this._playerMarkers.Clear();
		}

		/// <summary>
		/// Rescans players once per frame for up to 45 frames and forces a rebuild on the first
		/// frame a camera is available. After 45 frames it tries once more, and ForceRebuildNow
		/// itself returns early if there is still no camera.
		/// </summary>
		private IEnumerator RebuildAfterInvalidateWhenReady()
		{
			int attempt;
			for (attempt = 0; attempt < 45; attempt++)
			{
				// Yielding first means the earliest check happens on the frame after the event.
				yield return null;
				this._cachedPlayers = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
				if (this.EnsureCamera())
				{
					this.ForceRebuildNow();
					this._rebuildAfterInvalidate = null;
					yield break;
				}
			}
			this.ForceRebuildNow();
			this._rebuildAfterInvalidate = null;
			yield break;
		}

		/// <summary>
		/// Rebuilds and positions immediately, outside the LateUpdate throttle. _nextLogic is left
		/// as is, so LateUpdate may rebuild again in the same frame.
		/// </summary>
		private void ForceRebuildNow()
		{
			if (this._area == null)
			{
				return;
			}
			if (!this.EnsureCamera())
			{
				return;
			}
			this.RebuildTargets();
			this.ApplySmoothMarkers();
		}

		/// <summary>
		/// Hides views but keeps their bindings and smoothed positions. When a camera returns, the
		/// inactive views are treated as new and snap into place.
		/// </summary>
		private void DeactivateVisibleMarkers()
		{
			this._playerTargets.Clear();
			this._weaponTargets.Clear();
			foreach (KeyValuePair<int, PlayerMarkerView> kvp in this._playerMarkers)
			{
				if (kvp.Value != null)
				{
					kvp.Value.SetActive(false);
				}
			}
			foreach (KeyValuePair<string, WeaponMarkerView> kvp2 in this._weaponMarkers)
			{
				if (kvp2.Value != null)
				{
					kvp2.Value.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Player targets are built only while connected and in a room. Outside a room the player
		/// map stays empty and the count resets to -1, so the first count seen after joining always
		/// forces a scan. Weapon targets are built in both cases, and cleanup runs last so that it
		/// compares against the fresh maps.
		/// </summary>
		private void RebuildTargets()
		{
			this._playerTargets.Clear();
			this._weaponTargets.Clear();
			if (MultiplayerNetwork.connected && MultiplayerNetwork.inRoom)
			{
				int photonCount = (MultiplayerNetwork.playerList != null) ? MultiplayerNetwork.playerList.Length : 0;
				// A change in player count, such as 4 to 5 on a join, forces an immediate scan
				// instead of waiting up to _playerScanInterval.
				if (photonCount != this._lastPhotonPlayerCount)
				{
					this._lastPhotonPlayerCount = photonCount;
					this._forcePlayerScan = true;
				}
				if (this._forcePlayerScan || Time.unscaledTime >= this._nextPlayerScan)
				{
					this._forcePlayerScan = false;
					this._nextPlayerScan = Time.unscaledTime + this._playerScanInterval;
					this._cachedPlayers = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
				}
				this.RefreshPlayerTargets();
				this.BuildPlayerTargetMap();
			}
			else
			{
				this._lastPhotonPlayerCount = -1;
			}
			this.BuildWeaponTargetMap();
			this.CleanupUnusedMarkers();
		}

		/// <summary>
		/// Copies the cached players that are alive and active into _playerBuffer, leaving out the
		/// locally owned player. Client bots pass even when their view is local, and a player with
		/// no view passes too.
		/// </summary>
		private void RefreshPlayerTargets()
		{
			this._playerBuffer.Clear();
			PlayerStats[] cached = this._cachedPlayers;
			if (cached == null)
			{
				return;
			}
			for (int i = 0; i < cached.Length; i++)
			{
				PlayerStats ps = cached[i];
				if (!(ps == null) && ps.gameObject.activeInHierarchy && ps.isAlive && (!(ps.PlayerPhotonView != null) || !ps.PlayerPhotonView.isMine || ps.IsClientBot))
				{
					this._playerBuffer.Add(ps);
				}
			}
		}

		/// <summary>
		/// Keeps a player who is a teammate, or an enemy under the crosshair with clear sight from
		/// the camera to the head, and who is also within _maxDrawDistance. Teammates skip the
		/// sight test, so their markers show through walls. Entries are keyed by marker id, so when
		/// two players share an id the later one in the buffer wins.
		/// </summary>
		private void BuildPlayerTargetMap()
		{
			MultiplayerTeams.Team myTeam = WorldMarkersManager.ResolveLocalTeamForMarkers();
			// Must be set before the loop, because IsEnemyHighlighted reads it through
			// CrosshairRayHitsPlayer.
			this._centerAimRay = this._cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
			float crosshairRadius = this.EnemyCrosshairRadiusPixels();
			for (int i = 0; i < this._playerBuffer.Count; i++)
			{
				PlayerStats ps = this._playerBuffer[i];
				int markerId = WorldMarkersManager.GetMarkerId(ps);
				// A zero id is skipped; GetMarkerId returns zero for a null player.
				if (markerId != 0)
				{
					MultiplayerTeams.Team theirTeam = WorldMarkersManager.GetPlayerTeam(ps);
					// The network owner's team wins, and the PlayerStats team is used when that
					// team is none.
					if (theirTeam == MultiplayerTeams.Team.none)
					{
						theirTeam = ps.PlayerTeam;
					}
					bool teammate = WorldMarkersManager.IsTeammateForMarkers(ps, myTeam, theirTeam);
					// The short-circuit means teammates never run the aim raycasts.
					bool aimed = !teammate && this.IsEnemyHighlighted(ps, crosshairRadius);
					if (teammate || aimed)
					{
						float headOffset = this.GetHeadOffset(ps);
						Vector3 head = ps.transform.position + Vector3.up * headOffset;
						bool nameAllowed = teammate || this.HasClearLineOfSight(this._cam.transform.position, head);
						if (nameAllowed)
						{
							float dist = Vector3.Distance(this._cam.transform.position, head);
							if (!(dist > this._maxDrawDistance))
							{
								this._playerTargets[markerId] = new WorldMarkersManager.MarkerTarget
								{
									visible = true,
									player = ps,
									worldPos = head,
									distance = dist,
									teammate = teammate,
									aimed = aimed,
									hp = ps.PlayerHealth
								};
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Measures each drop from the local marker origin to apply _weaponMarkerMaxDistance and
		/// tests sight from 1.1 units above that origin. Camera distance is used only for the draw
		/// cut-off and the shown distance. The nearest drop in range is tracked even if it is
		/// hidden. For example, with drops at 2.5 and 4 units where the 2.5 one is blocked, the 4
		/// one shows but nothing is highlighted.
		/// </summary>
		private void BuildWeaponTargetMap()
		{
			this._dropBuffer.Clear();
			if (WeaponDropManager.Instance != null)
			{
				WeaponDropManager.Instance.CopyActiveDrops(this._dropBuffer);
			}
			string nearestDropId = null;
			float nearestDist = float.MaxValue;
			Vector3 localPos = this.GetLocalMarkerOrigin();
			for (int i = 0; i < this._dropBuffer.Count; i++)
			{
				DroppedWeaponPickup pickup = this._dropBuffer[i];
				if (!(pickup == null) && !string.IsNullOrEmpty(pickup.DropId))
				{
					float dist = Vector3.Distance(localPos, pickup.transform.position);
					if (!(dist > this._weaponMarkerMaxDistance))
					{
						if (dist < nearestDist)
						{
							nearestDist = dist;
							nearestDropId = pickup.DropId;
						}
						Vector3 pickupWorld = pickup.transform.position + Vector3.up * this._weaponMarkerOffsetY;
						Vector3 eye = localPos + Vector3.up * 1.1f;
						if (this.HasClearLineOfSight(eye, pickupWorld))
						{
							float drawDist = Vector3.Distance(this._cam.transform.position, pickupWorld);
							if (!(drawDist > this._maxDrawDistance))
							{
								this._weaponTargets[pickup.DropId] = new WorldMarkersManager.MarkerTarget
								{
									visible = true,
									worldPos = pickupWorld,
									distance = drawDist,
									weaponId = pickup.WeaponId,
									weaponClass = pickup.WeaponClass,
									highlightWeapon = false
								};
							}
						}
					}
				}
			}
			WorldMarkersManager.MarkerTarget nearestTarget;
			// Highlighting requires the nearest drop to be under 3 units away and present in the
			// map. MarkerTarget is a struct, so the changed copy must be written back.
			if (nearestDropId != null && nearestDist < 3f && this._weaponTargets.TryGetValue(nearestDropId, out nearestTarget))
			{
				nearestTarget.highlightWeapon = true;
				this._weaponTargets[nearestDropId] = nearestTarget;
			}
		}

		private void ApplySmoothMarkers()
		{
			// Smoothing that does not depend on frame rate. With _smoothSpeed 22 at 60 fps, alpha
			// = 1 - e^(-22/60) ≈ 0.31, so each frame closes about 31% of the gap. Because it uses
			// scaled deltaTime, a time scale of zero gives alpha 0 and existing markers stop
			// moving.
			float alpha = 1f - Mathf.Exp(-this._smoothSpeed * Time.deltaTime);
			this._usedPlayerIds.Clear();
			foreach (KeyValuePair<int, WorldMarkersManager.MarkerTarget> kvp in this._playerTargets)
			{
				int markerId = kvp.Key;
				this._usedPlayerIds.Add(markerId);
				WorldMarkersManager.MarkerTarget target = kvp.Value;
				Vector2 local;
				// A target behind the camera hides its view and forgets its smoothed position so
				// that it snaps back on return; the binding itself is kept.
				if (!this.TryWorldToLocal(target.worldPos, out local))
				{
					this._playerSmoothPos.Remove(markerId);
					PlayerMarkerView hiddenView;
					if (this._playerMarkers.TryGetValue(markerId, out hiddenView))
					{
						hiddenView.SetActive(false);
					}
				}
				else
				{
					// Clamping both the raw and the eased point pins targets that are off the area
					// to the padded edge.
					local = this.ClampToMarkerArea(local);
					PlayerStats ps = target.player;
					// Targets are refreshed only every _logicInterval, so the player may have died
					// or been destroyed since then.
					if (ps == null || !ps.isAlive || !ps.gameObject.activeInHierarchy)
					{
						PlayerMarkerView deadView;
						if (this._playerMarkers.TryGetValue(markerId, out deadView))
						{
							deadView.SetActive(false);
						}
						this._playerSmoothPos.Remove(markerId);
					}
					else
					{
						bool isNewMarker = false;
						PlayerMarkerView view;
						if (!this._playerMarkers.TryGetValue(markerId, out view))
						{
							// Rent returns the first inactive pooled view, which may still be
							// recorded under other ids. UnbindPlayerMarkerView drops those stale
							// keys so that one view is never driven by two ids.
							view = this.RentPlayerMarker();
							if (view == null)
							{
								// With no view available this frame, the target is skipped, though
								// its id is already in _usedPlayerIds.
								continue;
							}
							this.UnbindPlayerMarkerView(view, markerId);
							this._playerMarkers[markerId] = view;
							view.Bind(ps);
							isNewMarker = true;
						}
						else if (!view.gameObject.activeSelf || view.Target != ps)
						{
							view.Bind(ps);
							isNewMarker = true;
						}
						Vector2 smooth;
						if (isNewMarker || !this._playerSmoothPos.TryGetValue(markerId, out smooth))
						{
							smooth = local;
						}
						else
						{
							smooth = Vector2.Lerp(smooth, local, alpha);
						}
						smooth = this.ClampToMarkerArea(smooth);
						this._playerSmoothPos[markerId] = smooth;
						view.SetActive(true);
						view.SetObjectDistance(target.distance);
						view.SetScreenPosition(new Vector3(smooth.x, smooth.y, 0f));
						view.SetAlpha(1f);
						view.SetPlayerSideColor(target.teammate ? PlayerMarkerView.PlayerSide.Teammate : PlayerMarkerView.PlayerSide.Enemy);
						view.SetLabelVisible(true);
						// Player targets are always teammates or aimed enemies, so info and name
						// are always switched on here; only the HP bar depends on side.
						view.SetInfoVisible(target.teammate || target.aimed);
						view.SetNameActive(target.teammate || target.aimed);
						view.SetHpBarActive(target.teammate);
						if (target.teammate)
						{
							view.SetHp(target.hp);
						}
					}
				}
			}
			this._usedDropIds.Clear();
			foreach (KeyValuePair<string, WorldMarkersManager.MarkerTarget> kvp2 in this._weaponTargets)
			{
				string dropId = kvp2.Key;
				this._usedDropIds.Add(dropId);
				WorldMarkersManager.MarkerTarget target2 = kvp2.Value;
				Vector2 local2;
				if (!this.TryWorldToLocal(target2.worldPos, out local2))
				{
					this._weaponSmoothPos.Remove(dropId);
					WeaponMarkerView hiddenView2;
					if (this._weaponMarkers.TryGetValue(dropId, out hiddenView2))
					{
						hiddenView2.SetActive(false);
					}
				}
				else
				{
					local2 = this.ClampToMarkerArea(local2);
					bool isNewMarker2 = false;
					WeaponMarkerView view2;
					if (!this._weaponMarkers.TryGetValue(dropId, out view2))
					{
						// Same renting rule as for players: stale keys pointing at the rented view
						// are removed first.
						view2 = this.RentWeaponMarker();
						if (view2 == null)
						{
							continue;
						}
						this.UnbindWeaponMarkerView(view2, dropId);
						this._weaponMarkers[dropId] = view2;
						// The drop time is stamped only when a view is first bound to this drop
						// id, not when an existing binding is reactivated.
						view2.SetDropTime(Time.time);
						isNewMarker2 = true;
					}
					else if (!view2.gameObject.activeSelf)
					{
						isNewMarker2 = true;
					}
					Vector2 smooth2;
					if (isNewMarker2 || !this._weaponSmoothPos.TryGetValue(dropId, out smooth2))
					{
						smooth2 = local2;
					}
					else
					{
						smooth2 = Vector2.Lerp(smooth2, local2, alpha);
					}
					smooth2 = this.ClampToMarkerArea(smooth2);
					this._weaponSmoothPos[dropId] = smooth2;
					view2.SetActive(true);
					// Weapon and highlight are reapplied every frame, because the nearest drop can
					// change on any rebuild.
					view2.SetWeapon(target2.weaponId, target2.weaponClass);
					view2.SetObjectDistance(target2.distance);
					view2.SetScreenPosition(new Vector3(smooth2.x, smooth2.y, 0f));
					view2.SetAlpha(1f);
					view2.SetHighlighted(target2.highlightWeapon);
				}
			}
			// Hides any bound view whose id was not in this frame's target maps; bindings are
			// released by CleanupUnusedMarkers.
			foreach (KeyValuePair<int, PlayerMarkerView> kvp3 in this._playerMarkers)
			{
				if (!this._usedPlayerIds.Contains(kvp3.Key))
				{
					kvp3.Value.SetActive(false);
				}
			}
			foreach (KeyValuePair<string, WeaponMarkerView> kvp4 in this._weaponMarkers)
			{
				if (!this._usedDropIds.Contains(kvp4.Key))
				{
					kvp4.Value.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Collects ids into a list first, because a Dictionary cannot be changed while it is
		/// enumerated. Player views are also unbound from their PlayerStats, while weapon views are
		/// only hidden.
		/// </summary>
		private void CleanupUnusedMarkers()
		{
			this._removePlayerIds.Clear();
			foreach (KeyValuePair<int, PlayerMarkerView> kvp in this._playerMarkers)
			{
				if (!this._playerTargets.ContainsKey(kvp.Key))
				{
					this._removePlayerIds.Add(kvp.Key);
				}
			}
			for (int i = 0; i < this._removePlayerIds.Count; i++)
			{
				int id = this._removePlayerIds[i];
				PlayerMarkerView marker;
				if (this._playerMarkers.TryGetValue(id, out marker))
				{
					marker.Bind(null);
					marker.SetActive(false);
				}
				this._playerMarkers.Remove(id);
				this._playerSmoothPos.Remove(id);
			}
			this._removeDropIds.Clear();
			foreach (KeyValuePair<string, WeaponMarkerView> kvp2 in this._weaponMarkers)
			{
				if (!this._weaponTargets.ContainsKey(kvp2.Key))
				{
					this._removeDropIds.Add(kvp2.Key);
				}
			}
			for (int j = 0; j < this._removeDropIds.Count; j++)
			{
				string key = this._removeDropIds[j];
				WeaponMarkerView marker2;
				if (this._weaponMarkers.TryGetValue(key, out marker2))
				{
					marker2.SetActive(false);
				}
				this._weaponMarkers.Remove(key);
				this._weaponSmoothPos.Remove(key);
			}
		}

		/// <summary>
		/// Removes every key other than exceptDropId that maps to this view, together with its
		/// smoothed position. The view's active state is not touched.
		/// </summary>
		private void UnbindWeaponMarkerView(WeaponMarkerView view, string exceptDropId)
		{
			if (view == null)
			{
				return;
			}
			this._removeDropIds.Clear();
			foreach (KeyValuePair<string, WeaponMarkerView> kvp in this._weaponMarkers)
			{
				if (!(kvp.Value != view) && kvp.Key != exceptDropId)
				{
					this._removeDropIds.Add(kvp.Key);
				}
			}
			for (int i = 0; i < this._removeDropIds.Count; i++)
			{
				string key = this._removeDropIds[i];
				this._weaponMarkers.Remove(key);
				this._weaponSmoothPos.Remove(key);
			}
		}

		/// <summary>
		/// Prefers the network view id, then the owner's id, then Unity's instance id, all in one
		/// key space. For example, viewID 1001 gives 1001, and viewID 0 with owner ID 3 gives 3.
		/// </summary>
		private static int GetMarkerId(PlayerStats ps)
		{
			if (ps == null)
			{
				return 0;
			}
			NetworkView view = ps.PlayerPhotonView;
			if (view != null)
			{
				if (view.viewID > 0)
				{
					return view.viewID;
				}
				if (view.owner != null)
				{
					return view.owner.ID;
				}
			}
			return ps.GetInstanceID();
		}

		/// <summary>
		/// With no local team nobody counts as a teammate, so only aimed enemies get markers.
		/// Otherwise it matches when either the passed team or the PlayerStats team equals the
		/// local team.
		/// </summary>
		private static bool IsTeammateForMarkers(PlayerStats ps, MultiplayerTeams.Team myTeam, MultiplayerTeams.Team theirTeam)
		{
			if (myTeam == MultiplayerTeams.Team.none || ps == null)
			{
				return false;
			}
			if (theirTeam == MultiplayerTeams.Team.none)
			{
				theirTeam = ps.PlayerTeam;
			}
			return theirTeam == myTeam || ps.PlayerTeam == myTeam;
		}

		/// <summary>
		/// Removes every other key mapped to this view, plus its smoothed position, so the view is
		/// bound under exceptMarkerId alone.
		/// </summary>
		private void UnbindPlayerMarkerView(PlayerMarkerView view, int exceptMarkerId)
		{
			if (view == null)
			{
				return;
			}
			this._removePlayerIds.Clear();
			foreach (KeyValuePair<int, PlayerMarkerView> kvp in this._playerMarkers)
			{
				if (!(kvp.Value != view) && kvp.Key != exceptMarkerId)
				{
					this._removePlayerIds.Add(kvp.Key);
				}
			}
			for (int i = 0; i < this._removePlayerIds.Count; i++)
			{
				int id = this._removePlayerIds[i];
				this._playerMarkers.Remove(id);
				this._playerSmoothPos.Remove(id);
			}
		}

		/// <summary>
		/// Uses 42% of the CharacterController height, or the NavMeshAgent height for bots, clamped
		/// to 0.45–0.95. For example, 1.8 gives 0.756 and 3 gives 0.95. Otherwise it falls back to
		/// _playerHeadOffsetY.
		/// </summary>
		private float GetHeadOffset(PlayerStats ps)
		{
			float offset = this._playerHeadOffsetY;
			CharacterController cc = ((ps != null) ? ps.PlayerCharacterController : null);
			if (cc != null)
			{
				offset = Mathf.Clamp(cc.height * 0.42f, 0.45f, 0.95f);
			}
			else if (ps != null && ps.IsClientBot)
			{
				NavMeshAgent agent = ps.GetComponent<NavMeshAgent>();
				if (agent != null)
				{
					offset = Mathf.Clamp(agent.height * 0.42f, 0.45f, 0.95f);
				}
			}
			return offset;
		}

		/// <summary>
		/// Points under 0.05 apart count as visible. A hit within 0.4 units of the destination
		/// still counts as clear, so colliders at the target itself do not block it. Triggers are
		/// ignored.
		/// </summary>
		private bool HasClearLineOfSight(Vector3 from, Vector3 to)
		{
			Vector3 delta = to - from;
			float dist = delta.magnitude;
			if (dist < 0.05f)
			{
				return true;
			}
			Vector3 dir = delta / dist;
			RaycastHit hit;
			return !Physics.Raycast(from, dir, out hit, dist, this._aimRaycastMask, QueryTriggerInteraction.Ignore) || Vector3.Distance(hit.point, to) < 0.4f;
		}

		/// <summary>
		/// Fails for points behind the camera (screen z &lt;= 0). An overlay canvas needs a null
		/// camera for the conversion; other render modes use the canvas's worldCamera.
		/// </summary>
		private bool TryWorldToLocal(Vector3 world, out Vector2 local)
		{
			local = Vector2.zero;
			Vector3 screen = this._cam.WorldToScreenPoint(world);
			if (screen.z <= 0f)
			{
				return false;
			}
			Camera eventCamera = (this._uiCanvas != null && this._uiCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? this._uiCanvas.worldCamera : null;
			return RectTransformUtility.ScreenPointToLocalPointInRectangle(this._area, screen, eventCamera, out local);
		}

		/// <summary>
		/// Uses the network owner's team when there is an owner, otherwise the PlayerStats team,
		/// and none for a null player.
		/// </summary>
		private static MultiplayerTeams.Team GetPlayerTeam(PlayerStats ps)
		{
			if (((ps != null) ? ps.PlayerPhotonView?.owner : null) != null)
			{
				return ps.PlayerPhotonView.owner.GetTeam();
			}
			if (!(ps != null))
			{
				return MultiplayerTeams.Team.none;
			}
			return ps.PlayerTeam;
		}

		/// <summary>
		/// Tries the local network player's team first, then the PlayerStats on the local player's
		/// tag object. Returns none when no source has a team.
		/// </summary>
		private static MultiplayerTeams.Team ResolveLocalTeamForMarkers()
		{
			if (MultiplayerNetwork.player != null)
			{
				MultiplayerTeams.Team photonTeam = MultiplayerNetwork.player.GetTeam();
				if (photonTeam != MultiplayerTeams.Team.none)
				{
					return photonTeam;
				}
			}
			PlayerStats local = WorldMarkersManager.GetLocalPlayerStats();
			if (local != null && local.PlayerTeam != MultiplayerTeams.Team.none)
			{
				return local.PlayerTeam;
			}
			GameObject tagged = ((MultiplayerNetwork.player != null) ? (MultiplayerNetwork.player.TagObject as GameObject) : null);
			PlayerStats fromTag = ((tagged != null) ? tagged.GetComponent<PlayerStats>() : null);
			if (fromTag != null && fromTag.PlayerTeam != MultiplayerTeams.Team.none)
			{
				return fromTag.PlayerTeam;
			}
			return MultiplayerTeams.Team.none;
		}

		private bool IsEnemyHighlighted(PlayerStats target, float crosshairRadius)
		{
			if (target == null)
			{
				return false;
			}
			return this.CrosshairRayHitsPlayer(target) || this.IsNearScreenCenter(target, crosshairRadius);
		}

		/// <summary>
		/// Casts the centre aim ray and a ray through the target's own head on screen. The second
		/// ray passes whenever one of the target's colliders lies along it and no other living
		/// enemy is hit first, and walls do not fail it. That is why BuildPlayerTargetMap also
		/// checks line of sight.
		/// </summary>
		private bool CrosshairRayHitsPlayer(PlayerStats target)
		{
			Vector3 head = target.transform.position + Vector3.up * this.GetHeadOffset(target);
			Vector3 screen = this._cam.WorldToScreenPoint(head);
			if (screen.z <= 0f)
			{
				return false;
			}
			Ray screenRay = this._cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
			return this.RayHitsPlayerStats(this._centerAimRay, target) || this.RayHitsPlayerStats(screenRay, target);
		}

		private bool RayHitsPlayerStats(Ray ray, PlayerStats target)
		{
			// When the 32-slot buffer is full, hits may have been dropped, so it recasts with
			// RaycastAll. Triggers are included here, unlike in HasClearLineOfSight.
			int count = Physics.RaycastNonAlloc(ray, this._aimRaycastHits, this._maxDrawDistance, this._aimRaycastMask, QueryTriggerInteraction.Collide);
			if (count == this._aimRaycastHits.Length)
			{
				RaycastHit[] allHits = Physics.RaycastAll(ray, this._maxDrawDistance, this._aimRaycastMask, QueryTriggerInteraction.Collide);
				return WorldMarkersManager.IsTargetFirstHit(allHits, allHits.Length, target);
			}
			return WorldMarkersManager.IsTargetFirstHit(this._aimRaycastHits, count, target);
		}

		/// <summary>
		/// Finds the nearest hit on any collider under the target, without relying on hit order. It
		/// fails if a different living bot or remote player is hit no farther than 0.15 beyond that
		/// hit. For example, a target at 10.0 with a bot at 10.1 gives false, and with the bot at
		/// 10.2 gives true. Walls and the local player's colliders never fail it.
		/// </summary>
		private static bool IsTargetFirstHit(RaycastHit[] hits, int hitCount, PlayerStats target)
		{
			if (hitCount == 0)
			{
				return false;
			}
			float targetHitDist = float.MaxValue;
			for (int i = 0; i < hitCount; i++)
			{
				Collider c = hits[i].collider;
				if (!(c == null) && !(c.GetComponentInParent<PlayerStats>() != target))
				{
					targetHitDist = Mathf.Min(targetHitDist, hits[i].distance);
				}
			}
			if (targetHitDist >= float.MaxValue)
			{
				return false;
			}
			const float coplanarEpsilon = 0.15f;
			for (int j = 0; j < hitCount; j++)
			{
				if (!(hits[j].distance > targetHitDist + coplanarEpsilon))
				{
					Collider col = hits[j].collider;
					if (!(col == null))
					{
						PlayerStats hitPlayer = col.GetComponentInParent<PlayerStats>();
						if (!(hitPlayer == null) && !(hitPlayer == target) && hitPlayer.isAlive && (hitPlayer.IsClientBot || (hitPlayer.PlayerPhotonView != null && !hitPlayer.PlayerPhotonView.isMine)))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		private float EnemyCrosshairRadiusPixels()
		{
			// At least _enemyCrosshairPixels, growing with screen height: 1080 px gives 70.2,
			// while 720 px gives 46.8 and so stays at 48.
			float relative = (float)Screen.height * 0.065f;
			return Mathf.Max(this._enemyCrosshairPixels, relative);
		}

		private bool IsNearScreenCenter(PlayerStats target, float maxPixels)
		{
			Vector3 world = target.transform.position + Vector3.up * this.GetHeadOffset(target);
			Vector3 screen = this._cam.WorldToScreenPoint(world);
			if (screen.z <= 0f)
			{
				return false;
			}
			float dx = screen.x - (float)Screen.width * 0.5f;
			float dy = screen.y - (float)Screen.height * 0.5f;
			// Compares squared pixel distances, so no square root is needed.
			return dx * dx + dy * dy <= maxPixels * maxPixels;
		}

		/// <summary>
		/// Prefers the active weapon manager's movement controller, then the one on the local
		/// player's active tag object.
		/// </summary>
		private static PlayerMovementController GetLocalMovement()
		{
			PlayerWeaponManager wm = PlayerWeaponManager.instance;
			if (wm != null && wm.gameObject != null && wm.gameObject.activeInHierarchy)
			{
				return wm.PlayerMovementController;
			}
			GameObject tagged = ((MultiplayerNetwork.player != null) ? (MultiplayerNetwork.player.TagObject as GameObject) : null);
			if (tagged != null && tagged.activeInHierarchy)
			{
				return tagged.GetComponent<PlayerMovementController>();
			}
			return null;
		}

		/// <summary>
		/// Keeps a local point at least MarkerAreaPadding inside each edge of the area's current
		/// rect.
		/// </summary>
		private Vector2 ClampToMarkerArea(Vector2 local)
		{
			if (this._area == null)
			{
				return local;
			}
			Rect r = this._area.rect;
			return new Vector2(Mathf.Clamp(local.x, r.xMin + MarkerAreaPadding, r.xMax - MarkerAreaPadding), Mathf.Clamp(local.y, r.yMin + MarkerAreaPadding, r.yMax - MarkerAreaPadding));
		}

		/// <summary>
		/// When the local player is not alive, the active main camera is used. A living player's
		/// movement camera comes next, then the previously chosen camera if still active, then
		/// Camera.main. Returns false when none of these is active and enabled.
		/// </summary>
		private bool EnsureCamera()
		{
			PlayerStats localStats = WorldMarkersManager.GetLocalPlayerStats();
			if (localStats != null && !localStats.isAlive && Camera.main != null && Camera.main.isActiveAndEnabled)
			{
				this._cam = Camera.main;
				return true;
			}
			PlayerMovementController movement = WorldMarkersManager.GetLocalMovement();
			if (movement != null && movement.PlayerCamera != null)
			{
				Camera playerCamera = movement.PlayerCamera.GetComponent<Camera>() ?? movement.PlayerCamera.GetComponentInChildren<Camera>(true);
				if (playerCamera != null && playerCamera.isActiveAndEnabled)
				{
					this._cam = playerCamera;
					return true;
				}
			}
			if (this._cam != null && this._cam.isActiveAndEnabled)
			{
				return true;
			}
			this._cam = Camera.main;
			return this._cam != null && this._cam.isActiveAndEnabled;
		}

		private static PlayerStats GetLocalPlayerStats()
		{
			GameObject tagged = ((MultiplayerNetwork.player != null) ? (MultiplayerNetwork.player.TagObject as GameObject) : null);
			if (tagged == null)
			{
				return null;
			}
			return tagged.GetComponent<PlayerStats>();
		}

		/// <summary>
		/// Order: living local player's movement position, dead local player's own position, camera
		/// position, any movement controller, then the world origin.
		/// </summary>
		private Vector3 GetLocalMarkerOrigin()
		{
			PlayerStats localStats = WorldMarkersManager.GetLocalPlayerStats();
			if (localStats != null && localStats.isAlive)
			{
				PlayerMovementController movement = WorldMarkersManager.GetLocalMovement();
				if (movement != null)
				{
					return movement.transform.position;
				}
			}
			if (localStats != null && !localStats.isAlive)
			{
				return localStats.transform.position;
			}
			if (this._cam != null)
			{
				return this._cam.transform.position;
			}
			PlayerMovementController fallback = WorldMarkersManager.GetLocalMovement();
			if (!(fallback != null))
			{
				return Vector3.zero;
			}
			return fallback.transform.position;
		}

		/// <summary>
		/// Returns the first inactive pooled view. When all are active it grows the pool by one
		/// clone, or returns null without a template.
		/// </summary>
		private PlayerMarkerView RentPlayerMarker()
		{
			for (int i = 0; i < this._playerPool.Count; i++)
			{
				if (!this._playerPool[i].gameObject.activeSelf)
				{
					return this._playerPool[i];
				}
			}
			if (this._playerTemplate == null)
			{
				return null;
			}
			PlayerMarkerView v = this.CreatePlayerMarker();
			this._playerPool.Add(v);
			return v;
		}

		private WeaponMarkerView RentWeaponMarker()
		{
			for (int i = 0; i < this._weaponPool.Count; i++)
			{
				if (!this._weaponPool[i].gameObject.activeSelf)
				{
					return this._weaponPool[i];
				}
			}
			if (this._weaponTemplate == null)
			{
				return null;
			}
			WeaponMarkerView v = this.CreateWeaponMarker();
			this._weaponPool.Add(v);
			return v;
		}

		/// <summary>
		/// Unlike DeactivateVisibleMarkers, this also forgets every binding and smoothed position.
		/// </summary>
		private void HideAll()
		{
			this._playerTargets.Clear();
			this._weaponTargets.Clear();
			foreach (KeyValuePair<int, PlayerMarkerView> kvp in this._playerMarkers)
			{
				kvp.Value.SetActive(false);
			}
			this._playerMarkers.Clear();
			this._playerSmoothPos.Clear();
			foreach (KeyValuePair<string, WeaponMarkerView> kvp2 in this._weaponMarkers)
			{
				kvp2.Value.SetActive(false);
			}
			this._weaponMarkers.Clear();
			this._weaponSmoothPos.Clear();
		}

		/// <summary>
		/// Returns the registered instance, or else searches a loaded scene named "Markers",
		/// inactive objects included. The search can therefore find a manager whose Awake has not
		/// run yet.
		/// </summary>
		public static WorldMarkersManager FindInMarkersScene()
		{
			if (WorldMarkersManager.Instance != null)
			{
				return WorldMarkersManager.Instance;
			}
			Scene scene = SceneManager.GetSceneByName("Markers");
			if (!scene.IsValid() || !scene.isLoaded)
			{
				return null;
			}
			foreach (GameObject root in scene.GetRootGameObjects())
			{
				WorldMarkersManager m = root.GetComponentInChildren<WorldMarkersManager>(true);
				if (m != null)
				{
					return m;
				}
			}
			return null;
		}

		/// <summary>
		/// Initial pool size, not a cap; renting grows the pool past it.
		/// </summary>
		[SerializeField]
		private int _playerPoolSize = 16;

		[SerializeField]
		private int _weaponPoolSize = 16;

		[SerializeField]
		private float _playerHeadOffsetY = 0.55f;

		[SerializeField]
		private float _enemyCrosshairPixels = 48f;

		[SerializeField]
		private float _weaponMarkerOffsetY = 0.18f;

		[SerializeField]
		private float _weaponMarkerMaxDistance = 6f;

		[SerializeField]
		private float _maxDrawDistance = 100f;

		/// <summary>
		/// -1 sets every bit, so all layers are hit by default.
		/// </summary>
		[SerializeField]
		private LayerMask _aimRaycastMask = -1;

		[SerializeField]
		private float _logicInterval = 0.12f;

		[SerializeField]
		private float _playerScanInterval = 0.25f;

		[SerializeField]
		private float _smoothSpeed = 22f;

		private readonly List<PlayerMarkerView> _playerPool = new List<PlayerMarkerView>();

		private readonly List<WeaponMarkerView> _weaponPool = new List<WeaponMarkerView>();

		private readonly List<PlayerStats> _playerBuffer = new List<PlayerStats>();

		private readonly List<DroppedWeaponPickup> _dropBuffer = new List<DroppedWeaponPickup>();

		/// <summary>
		/// Current id-to-view bindings. A pooled view should be listed under one id at most.
		/// </summary>
		private readonly Dictionary<int, PlayerMarkerView> _playerMarkers = new Dictionary<int, PlayerMarkerView>();

		private readonly Dictionary<string, WeaponMarkerView> _weaponMarkers = new Dictionary<string, WeaponMarkerView>();

		/// <summary>
		/// Eased positions in the area's local space, removed whenever a marker should snap on its
		/// next showing.
		/// </summary>
		private readonly Dictionary<int, Vector2> _playerSmoothPos = new Dictionary<int, Vector2>();

		private readonly Dictionary<string, Vector2> _weaponSmoothPos = new Dictionary<string, Vector2>();

		private readonly HashSet<int> _usedPlayerIds = new HashSet<int>();

		private readonly HashSet<string> _usedDropIds = new HashSet<string>();

		/// <summary>
		/// Scratch list shared by CleanupUnusedMarkers and UnbindPlayerMarkerView; each clears it
		/// before use.
		/// </summary>
		private readonly List<int> _removePlayerIds = new List<int>(16);

		private readonly List<string> _removeDropIds = new List<string>(16);

		/// <summary>
		/// Fixed hit buffer for RaycastNonAlloc; filling it triggers the RaycastAll recast.
		/// </summary>
		private readonly RaycastHit[] _aimRaycastHits = new RaycastHit[32];

		private readonly Dictionary<int, WorldMarkersManager.MarkerTarget> _playerTargets = new Dictionary<int, WorldMarkersManager.MarkerTarget>();

		private readonly Dictionary<string, WorldMarkersManager.MarkerTarget> _weaponTargets = new Dictionary<string, WorldMarkersManager.MarkerTarget>();

		private PlayerStats[] _cachedPlayers = System.Array.Empty<PlayerStats>();

		/// <summary>
		/// -1 means not counted in a room yet, so the first in-room count always differs.
		/// </summary>
		private int _lastPhotonPlayerCount = -1;

		/// <summary>
		/// Per-target snapshot from a rebuild, shared by players and drops. Player fields stay at
		/// their defaults for drops, and weapon fields for players.
		/// </summary>
		private struct MarkerTarget
		{
			public bool visible;

			public PlayerStats player;

			public Vector3 worldPos;

			public float distance;

			public bool teammate;

			public bool aimed;

			public int hp;

			public int weaponId;

			public WeaponClass weaponClass;

			public bool highlightWeapon;
		}
	}
}

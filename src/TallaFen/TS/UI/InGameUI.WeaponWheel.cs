/*
 * Maps the seven weapon-wheel slots to inventory weapons, equips or inspects the chosen one,
 * refreshes each slot's icon and ammo text, and runs a second press-and-swipe gesture on the
 * grenade HUD icon that reuses the same wheel UI for grenades. In weapon mode, slots 0–6 are bomb,
 * primary, pistol, knife, HE, flash and smoke. In grenade mode, only slots 0–2 are used, as HE,
 * flash and smoke. The grenadeWheelMode flag decides which meaning a slot index has when
 * SelectWeaponFromWheel runs. The grenade gesture lives in isGrenadeSwipeActive,
 * grenadeWheelMenuOpened, grenadeWheelMode, grenadeSwipeStartPos, grenadeSwipePressTime and
 * currentGrenadeTouchId, which are reset together whenever a gesture ends or is lost. Starting a
 * grenade gesture clears the weapon-wheel swipe fields, and camera look is blocked per finger id,
 * with -1 standing for the mouse.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.UI {
	public partial class InGameUI : MonoBehaviour {

		/// <summary>
		/// Tries the primary classes in a fixed priority and returns the first one the inventory
		/// holds, or null when none is held or pwm is null. For example, a player carrying both a
		/// submachine gun and a sniper rifle gets the sniper, because Sniper comes before
		/// SubMachine in the array.
		/// </summary>
		private static PlayerWeapon FindPrimaryWeaponInInventory(PlayerWeaponManager pwm)
		{
			if (pwm == null)
			{
				return null;
			}
			// The order of this array is the priority; reordering it changes which weapon slot 1
			// shows and equips when several primaries are owned.
			WeaponClass[] primaryOrder = new WeaponClass[]
			{
				WeaponClass.Rifle,
				WeaponClass.Sniper,
				WeaponClass.SubMachine,
				WeaponClass.Shotgun,
				WeaponClass.LightMachine,
				WeaponClass.Launcher
			};
			for (int i = 0; i < primaryOrder.Length; i++)
			{
				PlayerWeapon w = FindWeaponInInventoryByClass(pwm, primaryOrder[i]);
				if (w != null)
				{
					return w;
				}
			}
			return null;
		}

		/// <summary>
		/// Resolves which inventory weapon a weapon-wheel slot stands for, using the same slot
		/// numbering as EquipWeaponFromWheelSlot. Both the display refresh and the selection logic
		/// call it, so a slot shown empty here cannot be selected. Any slot outside 0–6 or a
		/// missing manager yields null.
		/// </summary>
		private PlayerWeapon GetWeaponForWheelSlot(int slot)
		{
			PlayerWeaponManager pwm = PlayerWeaponManager.instance;
			if (pwm == null)
			{
				return null;
			}
			switch (slot)
			{
			case 0:
			{
				// A missing GameManager gives -1, and any negative id skips both bomb searches, so
				// slot 0 then stays empty.
				int bombId = GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
				if (bombId >= 0)
				{
					foreach (GameObject go in pwm.PlayerInventory)
					{
						PlayerWeapon w = go != null ? go.GetComponent<PlayerWeapon>() : null;
						// Grenades are excluded first; a weapon then counts as the bomb either by
						// its class or by matching the game's bomb weapon id.
						if (w != null && !GrenadeUtil.IsGrenadeWeapon(w) && (w.WeaponType1 == WeaponClass.Bomb || w.WeaponID == bombId))
						{
							return w;
						}
					}
				}
				PlayerMovementController pmc = pwm.PlayerMovementController;
				if (pmc != null && pmc.hasBomb && bombId >= 0 && GameManager.instance != null)
				{
					foreach (GameObject go2 in pwm.PlayerInventory)
					{
						PlayerWeapon w2 = go2 != null ? go2.GetComponent<PlayerWeapon>() : null;
						if (w2 != null && !GrenadeUtil.IsGrenadeWeapon(w2) && w2.WeaponID == bombId)
						{
							return w2;
						}
					}
				}
				return null;
			}
			case 1:
				return FindPrimaryWeaponInInventory(pwm);
			case 2:
				return FindWeaponInInventoryByClass(pwm, WeaponClass.Pistol);
			case 3:
				return FindWeaponInInventoryByClass(pwm, WeaponClass.Knife);
			case 4:
				return FindGrenadeInInventory(pwm, GrenadeKind.HE);
			case 5:
				return FindGrenadeInInventory(pwm, GrenadeKind.Flash);
			case 6:
				return FindGrenadeInInventory(pwm, GrenadeKind.Smoke);
			default:
				return null;
			}
		}

		private static PlayerWeapon FindGrenadeInInventory(PlayerWeaponManager pwm, GrenadeKind kind)
		{
			if (pwm == null)
			{
				return null;
			}
			return pwm.GetOwnedGrenadeWeapon(kind);
		}

		/// <summary>
		/// Equips whatever a weapon-wheel slot points to, but only for the locally owned network
		/// view, so remote players' wheels never change equipment. Slots 2 and 3 equip by class,
		/// while slots 0, 1 and 4–6 equip by the id of the resolved weapon. Every branch first
		/// checks ownership, so an empty slot does nothing.
		/// </summary>
		private void EquipWeaponFromWheelSlot(int slot)
		{
			PlayerWeaponManager pwm = PlayerWeaponManager.instance;
			if (pwm == null)
			{
				return;
			}
			NetworkView pview = pwm.PlayerPhotonView;
			if (pview == null || !pview.isMine)
			{
				return;
			}
			switch (slot)
			{
			case 0:
			{
				// Asks the bomb manager to put the bomb into the local inventory if this player is
				// the carrier; only after that can HasWeapon see the bomb id.
				BombManager.Instance?.EnsureLocalBombInInventoryIfCarrier();
				int bombId = GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
				if (bombId >= 0 && pwm.HasWeapon(bombId))
				{
					pwm.EquipWeaponByID(bombId);
				}
				break;
			}
			case 1:
			{
				PlayerWeapon w = FindPrimaryWeaponInInventory(pwm);
				if (w != null)
				{
					pwm.EquipWeaponByID(w.WeaponID);
				}
				break;
			}
			case 2:
				if (pwm.HasWeapon(WeaponClass.Pistol))
				{
					pwm.EquipWeaponByType(WeaponClass.Pistol);
				}
				break;
			case 3:
				if (pwm.HasWeapon(WeaponClass.Knife))
				{
					pwm.EquipWeaponByType(WeaponClass.Knife);
				}
				break;
			case 4:
			case 5:
			case 6:
			{
				// Turns slots 4, 5 and 6 into HE, Flash and Smoke, matching the mapping in
				// GetWeaponForWheelSlot.
				GrenadeKind kind = (slot == 4) ? GrenadeKind.HE : ((slot == 5) ? GrenadeKind.Flash : GrenadeKind.Smoke);
				PlayerWeapon g = FindGrenadeInInventory(pwm, kind);
				if (g != null)
				{
					pwm.EquipWeaponByID(g.WeaponID);
				}
				break;
			}
			}
		}

		/// <summary>
		/// Entry point for a wheel choice. In grenade mode the slot is handed to grenade selection
		/// instead. Otherwise, picking the weapon already in hand triggers an inspect, and picking
		/// any other weapon equips it and records the slot. The highlight is updated in both cases,
		/// but not when the slot resolves to no weapon.
		/// </summary>
		private void SelectWeaponFromWheel(int slot) {
			if (grenadeWheelMode) { SelectGrenadeFromWheel(slot); return; }
			if (PlayerWeaponManager.instance == null)
			{
				return;
			}

			PlayerWeaponManager pwm = PlayerWeaponManager.instance;
			// Проверка на пустой инвентарь
			if (pwm.PlayerInventory == null || pwm.PlayerInventory.Count == 0)
			{
				return; // Инвентарь не готов
			}

			NetworkView photonView = pwm.PlayerPhotonView;
			if (photonView == null || !photonView.isMine)
			{
				return;
			}
			// Resolving through GetWeaponForWheelSlot means empty slots are ignored before any
			// equip or inspect is attempted.
			PlayerWeapon target = GetWeaponForWheelSlot(slot);
			if (target == null)
			{
				return;
			}
			// Если это уже активное оружие - вызываем inspect
			if (pwm.CurrentWeapon != null && pwm.CurrentWeapon.GetComponent<PlayerWeapon>() == target)
			{
				// Это то же оружие, что уже в руках - вызываем inspect
				pwm.InspectWeapon();
			}
			else
			{
				// Другое оружие - меняем
				EquipWeaponFromWheelSlot(slot);

				// Помечаем выбранный слот и обновляем отображение
				currentSelectedWheelSlot = slot;
				// The refresh reapplies the highlight stored in currentSelectedWheelSlot, which
				// was set just above.
				UpdateWeaponWheelDisplay();
			}

			// Подсвечиваем выбранный слот в колёсике
			UpdateWeaponWheelSelection(slot);
		}

		/// <summary>
		/// Turns on the selected indicator of exactly the slot whose index matches; passing -1 or
		/// any index past the array therefore clears every highlight.
		/// </summary>
		private void UpdateWeaponWheelSelection(int selectedSlot)
		{
			if (weaponWheelSlots == null || weaponWheelSlots.Length == 0)
			{
				return;
			}

			for (int i = 0; i < weaponWheelSlots.Length; i++)
			{
				if (weaponWheelSlots[i].selectedIndicator != null)
				{
					// Подсветка только выбранного слота
					weaponWheelSlots[i].selectedIndicator.gameObject.SetActive(i == selectedSlot);
				}
			}
		}

		/// <summary>
		/// Coroutine that fades and scales the wheel in over 0.3 seconds, adding a CanvasGroup if
		/// the wheel has none so alpha can be driven. Alpha goes from 0 to 1 and scale from 0.7 to
		/// 1.1, then scale snaps back to 1. For example, at 0.15 s t is 0.5, giving alpha 0.5 and
		/// scale 0.9.
		/// </summary>
		private IEnumerator AnimateWheelAppear()
		{
			if (ChangeWeaponRoll == null)
				yield break;

			RectTransform wheelRect = ChangeWeaponRoll.GetComponent<RectTransform>();
			CanvasGroup canvasGroup = ChangeWeaponRoll.GetComponent<CanvasGroup>();

			// Если CanvasGroup отсутствует, добавляем его
			if (canvasGroup == null)
			{
				canvasGroup = ChangeWeaponRoll.AddComponent<CanvasGroup>();
			}

			float animDuration = 0.3f;
			float elapsed = 0f;

			// Начальное состояние
			if (wheelRect != null)
			{
				wheelRect.localScale = Vector3.one * 0.7f;
			}
			canvasGroup.alpha = 0f;

			// Анимация появления
			while (elapsed < animDuration)
			{
				// Time is added before sampling, so the first drawn frame already has t above
				// zero; on the last frame t can pass 1, but Mathf.Lerp clamps it before the final
				// snap.
				elapsed += Time.deltaTime;
				float t = elapsed / animDuration;

				// Плавное появление с масштабированием
				canvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
				float scale = Mathf.Lerp(0.7f, 1.1f, t);
				if (wheelRect != null)
				{
					wheelRect.localScale = Vector3.one * scale;
				}

				yield return null;
			}

			// Финальное состояние
			canvasGroup.alpha = 1f;
			if (wheelRect != null)
			{
				wheelRect.localScale = Vector3.one;
			}
		}

		/// <summary>
		/// Rebuilds every weapon-wheel slot from the current inventory: slots without a weapon are
		/// hidden, the others get the white icon, magazine ammo and remaining clips. The whole body
		/// is wrapped so any exception is logged rather than escaping into the caller's frame. An
		/// empty inventory returns quietly, without logging, leaving the previous contents in
		/// place.
		/// </summary>
		private void UpdateWeaponWheelDisplay()
		{
			try
			{
				// Защита от дурака - проверяем что массив инициализирован
				if (weaponWheelSlots == null || weaponWheelSlots.Length == 0)
				{
					Debug.LogError("[WeaponWheel] ОШИБКА: weaponWheelSlots не инициализирован!");
					return;
				}

				if (PlayerWeaponManager.instance == null || PlayerWeaponManager.instance.PlayerInventory == null)
				{
					Debug.LogError("[WeaponWheel] ОШИБКА: PlayerWeaponManager или PlayerInventory null!");
					return;
				}

				if (PlayerWeaponManager.instance.PlayerInventory.Count == 0)
				{
					return;
				}

				// Ammo text takes the same colour as the health text, so both read alike.
				Color weaponTextColor = PlayerHealthTextColor;

				for (int i = 0; i < weaponWheelSlots.Length; i++)
				{
					WeaponWheelSlotUI slot = weaponWheelSlots[i];
					if (slot == null)
					{
						Debug.LogError($"[WeaponWheel] ОШИБКА: Слот {i} = null!");
						continue;
					}

					if (slot.rollContainer == null)
					{
						Debug.LogError($"[WeaponWheel] ОШИБКА: Слот {i} rollContainer = null!");
						continue;
					}

					// Slot index i doubles as the wheel slot number, so the array order of
					// weaponWheelSlots must follow the 0–6 meaning used in GetWeaponForWheelSlot.
					PlayerWeapon w = GetWeaponForWheelSlot(i);
					if (w == null)
					{
						if (slot.rollContainer != null)
						{
							slot.rollContainer.SetActive(false);
						}
						continue;
					}

					if (slot.rollContainer != null)
					{
						slot.rollContainer.SetActive(true);
					}

					// Иконка оружия
					if (slot.weaponPrew != null && GameManager.instance != null && w.WeaponID >= 0 && w.WeaponID < GameManager.instance.AllGameWeapons.Length)
					{
						Weapon weaponData = GameManager.instance.AllGameWeapons[w.WeaponID];
						if (weaponData != null)
						{
							slot.weaponPrew.sprite = weaponData.GetIconWhite();
							slot.weaponPrew.color = Color.white;
						}
					}

					// Патроны в магазине (красим той же логикой, что и здоровье)
					if (slot.weaponAmmo != null)
					{
						// The bomb has no ammo count, so both fields show an infinity sign instead
						// of its numbers.
						if (w.WeaponType1 == WeaponClass.Bomb)
						{
							slot.weaponAmmo.text = "∞";
						}
						else
						{
							slot.weaponAmmo.text = $"{w.Ammoleft}";
						}
						slot.weaponAmmo.color = weaponTextColor;
					}

					// Количество магазинов (тот же цвет)
					if (slot.restAmmo != null)
					{
						if (w.WeaponType1 == WeaponClass.Bomb)
						{
							slot.restAmmo.text = "∞";
						}
						else
						{
							slot.restAmmo.text = $"{w.Clips}";
						}
						slot.restAmmo.color = weaponTextColor;
					}
				}

				// Восстанавливаем подсветку выбранного слота
				if (currentSelectedWheelSlot >= 0)
				{
					UpdateWeaponWheelSelection(currentSelectedWheelSlot);
				}

				Debug.Log($"[WeaponWheel] ✓ Меню обновлено");
			}
			catch (System.Exception ex)
			{
				Debug.LogError($"[WeaponWheel] 💥 КРИТИЧЕСКАЯ ОШИБКА В UpdateWeaponWheelDisplay: {ex.Message}\n{ex.StackTrace}");
			}
		}

		/// <summary>
		/// Shows the grenade HUD only while the local player is alive and owns at least one
		/// grenade. It acts on GrenadeHudRoot when that is assigned and falls back to the icon
		/// alone when it is not. SetActive is called only when the state actually differs.
		/// </summary>
		private void UpdateGrenadeHudVisibility()
		{
			if (IsLocalPlayerActuallyDead())
			{
				if (GrenadeHudRoot != null)
				{
					// Death hiding goes through SetDeathHudGameObjectActive rather than a plain
					// SetActive.
					SetDeathHudGameObjectActive(GrenadeHudRoot, false);
				}
				else if (CurrentGrenadeIcon != null)
				{
					SetDeathHudGameObjectActive(CurrentGrenadeIcon.gameObject, false);
				}
				return;
			}
			bool show = PlayerWeaponManager.instance != null && PlayerWeaponManager.instance.HasOwnedGrenadeWeapons();
			if (GrenadeHudRoot != null)
			{
				if (GrenadeHudRoot.activeSelf != show)
				{
					GrenadeHudRoot.SetActive(show);
				}
			}
			else if (CurrentGrenadeIcon != null && CurrentGrenadeIcon.gameObject.activeSelf != show)
			{
				CurrentGrenadeIcon.gameObject.SetActive(show);
			}
		}

		/// <summary>
		/// Gatekeeper for the grenade gesture. It does nothing while spectating, in the dev menu,
		/// with frozen controls, during a weapon-wheel swipe, when dead, with the grenade icon
		/// hidden or when no grenade is owned. Touch handling is used on mobile or whenever any
		/// touch is present, and mouse handling otherwise.
		/// </summary>
		private void HandleGrenadeWheelInput()
		{
			if (IsSpectatorHudActive)
			{
				return;
			}
			if (DevModMenu.IsMenuOpen)
			{
				return;
			}
			if (PlayerInputManager.instance != null && PlayerInputManager.instance.FreezePlayerControls)
			{
				return;
			}
			if (isSwipeActive || IsLocalPlayerDead())
			{
				return;
			}
			if (CurrentGrenadeIcon == null || !CurrentGrenadeIcon.gameObject.activeInHierarchy)
			{
				return;
			}
			if (ChangeWeaponRoll == null || PlayerWeaponManager.instance == null)
			{
				return;
			}
			if (!PlayerWeaponManager.instance.HasOwnedGrenadeWeapons())
			{
				return;
			}
			if (Application.isMobilePlatform || InputSystemCompat.touchCount > 0)
			{
				HandleGrenadeWheelTouchInput();
			}
			else
			{
				HandleGrenadeWheelMouseInput();
			}
		}

		/// <summary>
		/// Follows at most one finger, stored in currentGrenadeTouchId. If all touches end or the
		/// tracked finger disappears, the gesture is abandoned: the wheel closes, the camera-look
		/// block is lifted and the id returns to -1. Without a tracked finger, it claims the first
		/// newly begun touch that lands on the grenade icon.
		/// </summary>
		private void HandleGrenadeWheelTouchInput()
		{
			if (InputSystemCompat.touchCount == 0)
			{
				if (isGrenadeSwipeActive)
				{
					EndWeaponHudTouchBlock(currentGrenadeTouchId);
					isGrenadeSwipeActive = false;
					grenadeWheelMenuOpened = false;
					grenadeWheelMode = false;
					if (ChangeWeaponRoll.activeSelf)
					{
						ChangeWeaponRoll.SetActive(false);
					}
					currentGrenadeTouchId = -1;
				}
				return;
			}
			InputSystemCompat.TouchInput? foundGrenadeTouchNullable = null;
			if (currentGrenadeTouchId >= 0)
			{
				for (int ti = 0; ti < InputSystemCompat.touchCount; ti++)
				{
					if (InputSystemCompat.GetTouch(ti).fingerId == currentGrenadeTouchId)
					{
						foundGrenadeTouchNullable = InputSystemCompat.GetTouch(ti);
						break;
					}
				}
				if (foundGrenadeTouchNullable == null)
				{
					EndWeaponHudTouchBlock(currentGrenadeTouchId);
					isGrenadeSwipeActive = false;
					grenadeWheelMenuOpened = false;
					grenadeWheelMode = false;
					if (ChangeWeaponRoll.activeSelf)
					{
						ChangeWeaponRoll.SetActive(false);
					}
					currentGrenadeTouchId = -1;
					return;
				}
			}
			else
			{
				for (int ti = 0; ti < InputSystemCompat.touchCount; ti++)
				{
					InputSystemCompat.TouchInput t = InputSystemCompat.GetTouch(ti);
					if (t.phase != TouchPhase.Began)
					{
						continue;
					}
					RectTransform weaponRt = CurrentWeaponIcon != null ? CurrentWeaponIcon.rectTransform : null;
					// A touch over the weapon icon is skipped even if it also overlaps the grenade
					// icon, so the weapon HUD wins where the two meet.
					if (IsPointerOverRect(weaponRt, t.position))
					{
						continue;
					}
					if (IsPointerOverRect(CurrentGrenadeIcon.rectTransform, t.position))
					{
						foundGrenadeTouchNullable = t;
						currentGrenadeTouchId = t.fingerId;
						// Blocks camera look for this finger so dragging across the wheel does not
						// also turn the view.
						BeginWeaponHudTouchBlock(currentGrenadeTouchId);
						break;
					}
				}
			}
			if (foundGrenadeTouchNullable == null)
			{
				return;
			}
			InputSystemCompat.TouchInput grenadeTouch = foundGrenadeTouchNullable.Value;
			// Starting a grenade gesture clears the weapon-wheel swipe state and its finger id, so
			// the two gestures cannot run at once.
			if (grenadeTouch.phase == TouchPhase.Began)
			{
				grenadeSwipeStartPos = grenadeTouch.position;
				grenadeSwipePressTime = Time.time;
				isGrenadeSwipeActive = true;
				grenadeWheelMenuOpened = false;
				isSwipeActive = false;
				wheelMenuOpened = false;
				currentTouchId = -1;
			}
			if (isGrenadeSwipeActive && (grenadeTouch.phase == TouchPhase.Moved || grenadeTouch.phase == TouchPhase.Stationary))
			{
				float pressTime = Time.time - grenadeSwipePressTime;
				Vector2 delta = grenadeTouch.position - grenadeSwipeStartPos;
				float dist = delta.magnitude;
				// After a long enough hold, the wheel opens in grenade mode once per gesture;
				// grenadeWheelMenuOpened prevents reopening and restarting the animation every
				// frame.
				if (!grenadeWheelMenuOpened && pressTime >= LONG_PRESS_DURATION)
				{
					grenadeWheelMode = true;
					ChangeWeaponRoll.SetActive(true);
					UpdateGrenadeWheelDisplay();
					StartCoroutine(AnimateWheelAppear());
					grenadeWheelMenuOpened = true;
				}
				// Hover feedback starts either once the wheel is open or after 25 pixels of
				// movement, even if the long press has not finished yet.
				if (grenadeWheelMenuOpened || dist >= 25f)
				{
					int hoverSlot = GetGrenadeSlotFromSwipe(delta);
					UpdateWeaponWheelHover(hoverSlot);
				}
			}
			// Everything below runs only on the frame the tracked finger lifts or is cancelled.
			if (grenadeTouch.phase != TouchPhase.Ended && grenadeTouch.phase != TouchPhase.Canceled)
			{
				return;
			}
			if (!isGrenadeSwipeActive)
			{
				return;
			}
			Vector2 swipeDelta = grenadeTouch.position - grenadeSwipeStartPos;
			float swipeDistance = swipeDelta.magnitude;
			float pressTimeReleased = Time.time - grenadeSwipePressTime;
			// On release, a swipe of at least MIN_SWIPE_DISTANCE selects by direction even if the
			// wheel never opened. A short, quick touch counts as a tap, while a short touch held
			// past the long-press time selects nothing.
			if (swipeDistance >= MIN_SWIPE_DISTANCE)
			{
				int slot = GetGrenadeSlotFromSwipe(swipeDelta);
				if (slot >= 0)
				{
					SelectGrenadeFromWheel(slot);
				}
			}
			else if (swipeDistance < MIN_SWIPE_DISTANCE && pressTimeReleased < LONG_PRESS_DURATION)
			{
				OnGrenadeIconQuickTap();
			}
			if (ChangeWeaponRoll.activeSelf)
			{
				ChangeWeaponRoll.SetActive(false);
			}
			EndWeaponHudTouchBlock(currentGrenadeTouchId);
			isGrenadeSwipeActive = false;
			grenadeWheelMenuOpened = false;
			grenadeWheelMode = false;
			// Every gesture field is cleared so the next touch starts a fresh gesture.
			grenadeSwipePressTime = 0f;
			currentGrenadeTouchId = -1;
		}

		/// <summary>
		/// Mouse version of the grenade gesture, using -1 in place of a finger id. Unlike the touch
		/// path, the wheel opens only if it is not already showing, and hover is only tracked once
		/// it is open. Releasing with the wheel open but inside MIN_SWIPE_DISTANCE selects nothing.
		/// </summary>
		private void HandleGrenadeWheelMouseInput()
		{
			if (PlayerInputManager.PcMouseButtonDown(0))
			{
				RectTransform weaponRt = CurrentWeaponIcon != null ? CurrentWeaponIcon.rectTransform : null;
				if (IsPointerOverRect(weaponRt, PlayerInputManager.PcMousePosition))
				{
					return;
				}
				if (IsPointerOverRect(CurrentGrenadeIcon.rectTransform, PlayerInputManager.PcMousePosition))
				{
					BeginWeaponHudTouchBlock(-1);
					grenadeSwipeStartPos = (Vector2) PlayerInputManager.PcMousePosition;
					grenadeSwipePressTime = Time.time;
					isGrenadeSwipeActive = true;
					grenadeWheelMenuOpened = false;
					isSwipeActive = false;
					wheelMenuOpened = false;
				}
			}
			// The activeSelf check keeps a wheel that is already showing from being re-initialised
			// and re-animated.
			if (isGrenadeSwipeActive && !grenadeWheelMenuOpened && Time.time - grenadeSwipePressTime >= LONG_PRESS_DURATION && !ChangeWeaponRoll.activeSelf)
			{
				grenadeWheelMode = true;
				ChangeWeaponRoll.SetActive(true);
				UpdateGrenadeWheelDisplay();
				StartCoroutine(AnimateWheelAppear());
				grenadeWheelMenuOpened = true;
			}
			if (isGrenadeSwipeActive && grenadeWheelMenuOpened && ChangeWeaponRoll.activeSelf)
			{
				Vector2 delta = (Vector2) PlayerInputManager.PcMousePosition - grenadeSwipeStartPos;
				int hoverSlot = GetGrenadeSlotFromSwipe(delta);
				UpdateWeaponWheelHover(hoverSlot);
			}
			// Both swipe branches select by direction, whether or not the wheel opened; a tap is
			// recognised only while the wheel stayed closed.
			if (PlayerInputManager.PcMouseButtonUp(0) && isGrenadeSwipeActive)
			{
				Vector2 swipeDelta = (Vector2) PlayerInputManager.PcMousePosition - grenadeSwipeStartPos;
				float swipeDistance = swipeDelta.magnitude;
				if (grenadeWheelMenuOpened && swipeDistance >= MIN_SWIPE_DISTANCE)
				{
					int slot = GetGrenadeSlotFromSwipe(swipeDelta);
					if (slot >= 0)
					{
						SelectGrenadeFromWheel(slot);
					}
				}
				else if (!grenadeWheelMenuOpened && swipeDistance >= MIN_SWIPE_DISTANCE)
				{
					int slot2 = GetGrenadeSlotFromSwipe(swipeDelta);
					if (slot2 >= 0)
					{
						SelectGrenadeFromWheel(slot2);
					}
				}
				else if (!grenadeWheelMenuOpened && swipeDistance < MIN_SWIPE_DISTANCE)
				{
					OnGrenadeIconQuickTap();
				}
				if (ChangeWeaponRoll.activeSelf)
				{
					ChangeWeaponRoll.SetActive(false);
				}
				EndWeaponHudTouchBlock(-1);
				isGrenadeSwipeActive = false;
				grenadeWheelMenuOpened = false;
				grenadeWheelMode = false;
				grenadeSwipePressTime = 0f;
			}
		}

		/// <summary>
		/// Grenade mode numbers slots 0, 1 and 2 as HE, Flash and Smoke, unlike the 4, 5 and 6 used
		/// in weapon mode; any other slot gives None.
		/// </summary>
		private static GrenadeKind GrenadeKindForWheelSlot(int slot)
		{
			if (slot == 0)
			{
				return GrenadeKind.HE;
			}
			if (slot == 1)
			{
				return GrenadeKind.Flash;
			}
			if (slot == 2)
			{
				return GrenadeKind.Smoke;
			}
			return GrenadeKind.None;
		}

		/// <summary>
		/// Reuses the weapon wheel's direction-to-slot mapping, so directions that resolve past
		/// slot 2 end in GrenadeKind.None and select nothing.
		/// </summary>
		private int GetGrenadeSlotFromSwipe(Vector2 swipeDelta)
		{
			return GetWeaponSlotFromSwipe(swipeDelta);
		}

		/// <summary>
		/// Equips the grenade kind for a grenade-wheel slot. The HUD icon and wheel are refreshed
		/// only when the manager reports the equip succeeded.
		/// </summary>
		private void SelectGrenadeFromWheel(int slot)
		{
			if (PlayerWeaponManager.instance == null)
			{
				return;
			}
			GrenadeKind kind = GrenadeKindForWheelSlot(slot);
			if (kind == GrenadeKind.None)
			{
				return;
			}
			if (!PlayerWeaponManager.instance.EquipGrenadeByKind(kind))
			{
				return;
			}
			UpdateGrenadeHudIcon();
			UpdateGrenadeWheelDisplay();
		}

		/// <summary>
		/// Fills the shared wheel UI for grenade mode: slots 0–2 show owned grenade kinds with the
		/// line icon tinted by the grenade's skin, and every other slot is hidden.
		/// </summary>
		private void UpdateGrenadeWheelDisplay()
		{
			if (weaponWheelSlots == null || weaponWheelSlots.Length == 0 || PlayerWeaponManager.instance == null)
			{
				return;
			}
			PlayerWeaponManager pwm = PlayerWeaponManager.instance;
			Color textCol = PlayerHealthTextColor;
			for (int i = 0; i < weaponWheelSlots.Length; i++)
			{
				WeaponWheelSlotUI slot = weaponWheelSlots[i];
				if (slot == null || slot.rollContainer == null)
				{
					continue;
				}
				GrenadeKind kind = GrenadeKindForWheelSlot(i);
				if (i > 2 || kind == GrenadeKind.None)
				{
					slot.rollContainer.SetActive(false);
					continue;
				}
				PlayerWeapon w = FindGrenadeInInventory(pwm, kind);
				if (w == null)
				{
					slot.rollContainer.SetActive(false);
					continue;
				}
				slot.rollContainer.SetActive(true);
				if (slot.weaponPrew != null && GameManager.instance != null && w.WeaponID >= 0 && w.WeaponID < GameManager.instance.AllGameWeapons.Length)
				{
					Weapon weaponData = GameManager.instance.AllGameWeapons[w.WeaponID];
					if (weaponData != null)
					{
						slot.weaponPrew.sprite = weaponData.GetIconLine();
						slot.weaponPrew.color = ResolveGrenadeSkinTint(w);
					}
				}
				if (slot.weaponAmmo != null)
				{
					// Each grenade kind is shown as a single unit and the clip field is blanked,
					// so values left over from weapon mode do not remain.
					slot.weaponAmmo.text = "1";
					slot.weaponAmmo.color = textCol;
				}
				if (slot.restAmmo != null)
				{
					slot.restAmmo.text = "";
					slot.restAmmo.color = textCol;
				}
			}
		}

		/// <summary>
		/// Hit-tests a screen point against a rectangle, returning false for a missing or inactive
		/// rect. Passing a null camera to ScreenPointToLocalPointInRectangle treats the canvas as
		/// screen-space overlay.
		/// </summary>
		private static bool IsPointerOverRect(RectTransform rect, Vector2 screenPos)
		{
			if (rect == null || !rect.gameObject.activeInHierarchy)
			{
				return false;
			}
			Vector2 localPoint;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenPos, null, out localPoint);
			return rect.rect.Contains(localPoint);
		}

		/// <summary>
		/// Public check that a screen point falls on the weapon icon, the grenade icon or the open
		/// wheel, so other input code can avoid treating such touches as gameplay input.
		/// </summary>
		public bool IsScreenPointOverWeaponHud(Vector2 screenPos)
		{
			RectTransform weaponRt = CurrentWeaponIcon != null ? CurrentWeaponIcon.rectTransform : null;
			if (IsPointerOverRect(weaponRt, screenPos))
			{
				return true;
			}
			RectTransform gRt = CurrentGrenadeIcon != null ? CurrentGrenadeIcon.rectTransform : null;
			if (IsPointerOverRect(gRt, screenPos))
			{
				return true;
			}
			if (ChangeWeaponRoll != null && ChangeWeaponRoll.activeSelf)
			{
				RectTransform wheelRt = ChangeWeaponRoll.GetComponent<RectTransform>();
				if (IsPointerOverRect(wheelRt, screenPos))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Thin wrapper that routes HUD finger blocking through MobileHudCameraLookBlocker; -1 is
		/// passed for mouse gestures.
		/// </summary>
		private void BeginWeaponHudTouchBlock(int fingerId)
		{
			MobileHudCameraLookBlocker.BlockFinger(fingerId);
		}

		private void EndWeaponHudTouchBlock(int fingerId)
		{
			MobileHudCameraLookBlocker.UnblockFinger(fingerId);
		}

		/// <summary>После закрытия магазина: цель управления — геймплей, не UI.</summary>
		public void RestoreInputAfterShopClose()
		{
			// Both swipe gestures and their finger ids are reset, so a gesture interrupted by the
			// shop cannot resume afterwards.
			isSwipeActive = false;
			isGrenadeSwipeActive = false;
			wheelMenuOpened = false;
			grenadeWheelMenuOpened = false;
			currentTouchId = -1;
			currentGrenadeTouchId = -1;
			EndWeaponHudTouchBlock(-1);
			// Beyond releasing the mouse id, every blocked finger is cleared, since touches that
			// began before the shop opened may never report an end.
			MobileHudCameraLookBlocker.ClearAllFingers();
			ControlsSceneUIBridge.Instance?.ReleaseRotateFieldCapture(-1);
			// The cursor is relocked only when the game is not paused, preferring MouseLook and
			// falling back to the GameManager.
			if (!Paused)
			{
				if (MouseLook.instance != null)
				{
					MouseLook.instance.SetCursorLockState(true);
				}
				else if (GameManager.instance != null)
				{
					GameManager.instance.SetCursorLock(true);
				}
			}
			SetCombatHudVisibleForOverlay(true);
			ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
		}
	}
}

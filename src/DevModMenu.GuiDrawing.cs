/*
 * Draws the developer menu's immediate-mode GUI pieces and builds the styles and textures they
 * use. EnsureGuiStyles builds styles once, after EnsureStaticTextures has made the shared static
 * textures, and rebuilds them only when the mobile flag or UI scale changes; the draw helpers all
 * depend on those fields being ready. Checkbox rows report changes through setter callbacks and
 * MarkConfigDirty, and CloseMenu saves the config. The scroll helpers keep the menu's scroll
 * offset between zero and the content height minus the viewport, and they leave mouse events alone
 * while a slider holds capture.
 */
using UnityEngine;

public partial class DevModMenu : TallaFen.TS.Multiplayer.MultiplayerBehaviour
{
/// <summary>
/// Runs the permission gate first, so nothing below, including the chat buttons, draws or acts
/// without the "drop" permission. Called on every GUI pass so the chat buttons stay laid out and
/// clickable; the weapon is dropped only on the pass where drop is true (the drop button's click).
/// </summary>
private void DropEquippedOnce(bool drop)
{
if (!DevModAccess.Gate("drop")) return;

var weaponManager = TallaFen.TS.Player.PlayerWeaponManager.instance;
if (weaponManager == null || weaponManager.CurrentWeapon == null) return;

var current = weaponManager.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>();
if (current == null) return;

// The skin is looked up before the layout so it is ready on the click pass. A negative result
// means no drop-specific skin was found and is resolved again from the weapon's current skin
// further down.
int skin = ResolveDropSkinForWeapon(current.WeaponID);

GUILayout.Space(6f);
GUILayout.Label("Show-off пресеты (без влияния на матч):", _labelStyle);
GUILayout.BeginHorizontal();
if (GUILayout.Button("Вход DEV", _btnStyle, GUILayout.Height(44f)))
DevModMenuActions.SendRoomChat(
"DEV вошёл в комнату. Играем красиво.",
"gold",
false);
if (GUILayout.Button("GG", _btnStyle, GUILayout.Height(44f)))
DevModMenuActions.SendRoomChat(
"GG. Без обид, это был прогрев.",
"rainbow",
false);
GUILayout.EndHorizontal();
GUILayout.BeginHorizontal();
if (GUILayout.Button("Стиль", _btnStyle, GUILayout.Height(44f)))
DevModMenuActions.SendRoomChat(
"Ник сияет, матч продолжается.",
"gold",
false);
if (GUILayout.Button("Система", _btnStyle, GUILayout.Height(44f)))
DevModMenuActions.SendRoomChat(
"Система: публичная демонстрация косметики DEV MOD.",
"system",
true);
GUILayout.EndHorizontal();
if (!drop) return;

// Falls back to the template id of the skin the held weapon shows when the per-weapon lookup found
// nothing.
if (skin < 0)
{
skin = DevModMenuActions.ResolveSkinTemplateId(current.CurrentWeaponSkinID);
}

DropWeaponBypassingBlocks(current.WeaponID, current.WeaponType1, current.Ammoleft, current.Clips, skin);
}
private void DrawSgPhaseButton(string phase, string label)
{
// Without the feature the button is not laid out at all, so it takes no space in the layout.
if (!DevModAccess.HasFeature("sg_set_phase")) return;
if (GUILayout.Button(label, _btnStyle, GUILayout.Height(44f)))
DevModMenuActions.SendDevAction("sg_set_phase", 0, 0, phase);
}
private void DrawCheckFeature(
string label,
string feature,
System.Func<bool> getter,
System.Action<bool> setter,
params GUILayoutOption[] options)
{
// Hides the row when the feature is absent. The setter is then wrapped so the Gate check runs
// again at the moment of the click, not only when drawing.
if (!DevModAccess.HasFeature(feature)) return;
DrawCheckToggle(
label,
getter,
v =>
{
if (DevModAccess.Gate(feature)) setter(v);
},
options);
}
private void DrawCheckToggle(string label, System.Func<bool> getter, System.Action<bool> setter, params GUILayoutOption[] options)
{
// Works on a local copy of the value. The box and the label both flip it, and the real setter runs
// only at the end if the copy differs from the getter.
bool state = getter();
float rowH = RowHeight;
// Keeps the box inside the row with a scaled margin. On mobile at scale 1, with rowH 46, this
// gives min(42, 46 - 12) = 34.
float boxSize = Mathf.Min(BoxSize, rowH - Scaled(12f));
// Callers that pass no options get a full-width row of the standard height.
GUILayoutOption[] opts = options != null && options.Length > 0
? options
: new[] { GUILayout.ExpandWidth(true), GUILayout.Height(rowH) };

Rect row = GUILayoutUtility.GetRect(1f, rowH, opts);
GUI.DrawTexture(row, _texBtn);
DrawRectGui(
new Rect(row.x, row.y, Scaled(4f), row.height),
state
? new Color(0.98f, 0.28f, 0.32f, 0.96f)
: new Color(0.25f, 0.25f, 0.28f, 0.72f));

float pad = Scaled(10f);
// The ON/OFF column is 58 scaled pixels, or a fifth of the row if that is narrower. For a
// 200-pixel row that is 40.
float valueW = Mathf.Min(Scaled(58f), row.width * 0.2f);
Rect box = new Rect(row.x + pad, row.y + (row.height - boxSize) * 0.5f, boxSize, boxSize);
if (GUI.Button(box, state ? "✓" : "", state ? _checkBoxOnStyle : _checkBoxOffStyle))
state = !state;

Rect valueRect = new Rect(row.xMax - valueW - pad, row.y, valueW, row.height);
// The label fills the space between the box and the value column, with one pad on each side.
Rect labelRect = new Rect(
box.xMax + pad,
row.y,
valueRect.x - box.xMax - pad * 2f,
row.height);

GUIStyle lblStyle = state ? _checkLabelOnStyle : _checkLabelStyle;
if (GUI.Button(labelRect, label, lblStyle))
state = !state;
GUI.Label(valueRect, state ? "ON" : "OFF", _toggleStateStyle);

// Compares against a fresh getter call, so the setter and MarkConfigDirty run only on a real
// change and not on every repaint.
if (state != getter())
{
setter(state);
MarkConfigDirty();
}
}
private static Font ResolveEspGuiFont()
{
// Cached in a static field, so the resource lookup runs at most until a font is found.
if (_espGuiFont != null) return _espGuiFont;

// Tries a project font resource first and falls back to Unity's built-in legacy runtime font.
_espGuiFont = Resources.Load<Font>("Fonts/ARIAL");
if (_espGuiFont == null)
_espGuiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
return _espGuiFont;
}
private void ApplyMenuOverlayStyle()
{
EnsureGuiStyles();
if (_overlayStyle == null) return;

_overlayStyle.normal.background = _overlayTex;
}
private void DrawFullScreenMenuOverlay(Rect full)
{
EnsureGuiStyles();
var status = TallaFen.TS.Multiplayer.PlayerStatusManager.Instance;
var bg = status != null ? status.devModMenuOverlayBackground : null;
// A configured background image is drawn at 220/255 opacity with ScaleAndCrop so it fills the
// screen without distortion. A 22% black layer then darkens it, and GUI.color is restored so later
// draws are not tinted.
if (bg != null)
{
var prev = GUI.color;
const float overlayAlpha = 220f / 255f;
GUI.color = new Color(1f, 1f, 1f, overlayAlpha);
GUI.DrawTexture(full, bg, ScaleMode.ScaleAndCrop);
GUI.color = new Color(0f, 0f, 0f, 0.22f);
GUI.DrawTexture(full, _overlayTex);
GUI.color = prev;
}
else
{
ApplyMenuOverlayStyle();
GUI.Box(full, GUIContent.none, _overlayStyle);
}
}
public void CloseMenu()
{
// Returning early makes repeated calls harmless and avoids saving the config again when the menu
// is already closed.
if (!_menuOpen) return;
_menuOpen = false;
// Saves settings first, then releases the input block and restores mobile UI to match the closed
// state.
SaveDevModConfig();
SyncMenuInputBlock();
SyncMobileUiVisibility();
}
private GUIStyle GetEspNickStyle(float screenBoxHeight, bool small)
{
EnsureGuiStyles();
// Returns one of the two shared cached styles after changing it in place, so each call overwrites
// the font size the previous call set.
GUIStyle src = small ? _espNickStyleSmall : _espNickStyle;
Font font = ResolveEspGuiFont();
if (font != null) src.font = font;
// The font size follows the on-screen box height and is clamped. A normal box 100 high gives 13,
// in the 12–17 range. A small box 200 high gives 20, clamped to 14.
int fs = Mathf.RoundToInt(Mathf.Clamp(screenBoxHeight * (small ? 0.10f : 0.13f), small ? 11f : 12f, small ? 14f : 17f));
src.fontSize = fs;
src.wordWrap = false;
src.clipping = TextClipping.Overflow;
return src;
}
private void EnsureGuiStyles()
{
float s = UiScale;
bool mob = IsMobileUiTarget();
EnsureStaticTextures();
// The scrollbar skin is set on every call, even when the cached styles are reused below, so the
// global skin always carries these widths and textures.
float scrollW = Mathf.RoundToInt((mob ? 18f : 20f) * s);
GUI.skin.verticalScrollbar.fixedWidth = scrollW;
GUI.skin.verticalScrollbarThumb.fixedWidth = scrollW;
GUI.skin.verticalScrollbar.normal.background = _texBtn;
GUI.skin.verticalScrollbarThumb.normal.background = _texBtnHi;

if (_guiReady && mob == _styleMobileBucket && Mathf.Abs(s - _cachedUiScale) < 0.08f)
return;

_cachedUiScale = s;
_styleMobileBucket = mob;
// Stays false while the styles are being rebuilt and is set true only after the last style is
// assigned.
_guiReady = false;

_panelStyle = new GUIStyle(GUI.skin.box)
{
normal = { background = _texPanelBg }
};
// The overlay texture is created once and kept across rebuilds. Its alpha matches the one used
// over the custom background.
if (_overlayTex == null)
_overlayTex = MakeTex(2, 2, new Color(0f, 0f, 0f, 220f / 255f));
_overlayStyle = new GUIStyle(GUI.skin.box)
{
normal = { background = _overlayTex }
};
int titleSize = Mathf.RoundToInt(28f * s);
_windowStyle = new GUIStyle(GUI.skin.window)
{
fontSize = titleSize,
fontStyle = FontStyle.Bold,
normal = { textColor = Color.white, background = _texPanelBg },
padding = new RectOffset(
Mathf.RoundToInt(16f * s),
Mathf.RoundToInt(16f * s),
Mathf.RoundToInt(24f * s),
Mathf.RoundToInt(8f * s))
};
FreezeGuiStyleStates(_windowStyle);
_headerStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 23f : 26f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleLeft,
normal = { textColor = new Color(0.97f, 0.96f, 0.97f) }
};
_headerSubStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 10f : 11f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleLeft,
clipping = TextClipping.Clip,
wordWrap = false,
normal = { textColor = new Color(0.62f, 0.61f, 0.66f) }
};
_headerBadgeStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 11f : 12f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleCenter,
clipping = TextClipping.Clip,
wordWrap = false,
normal = { background = _texBtn, textColor = new Color(1f, 0.48f, 0.50f) }
};
_sectionHeaderStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 17f : 20f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleLeft,
clipping = TextClipping.Clip,
wordWrap = false,
normal = { textColor = new Color(0.97f, 0.96f, 0.97f) }
};
int tabH = mob ? 36 : 42;
int tabFont = Mathf.RoundToInt((mob ? 15f : 17f) * s);
_tabStyle = new GUIStyle(GUI.skin.button)
{
fontSize = tabFont,
normal = { background = _texBtn, textColor = Color.white },
fixedHeight = tabH,
alignment = TextAnchor.MiddleLeft,
padding = new RectOffset(Mathf.RoundToInt(14f * s), Mathf.RoundToInt(8f * s), 0, 0),
wordWrap = false,
clipping = TextClipping.Clip
};
// Freezing copies the normal look into every state. The lines after it then give hover and active
// the highlight texture, so only those states change appearance.
FreezeGuiStyleStates(_tabStyle);
_tabStyle.hover.background = _texBtnHi;
_tabStyle.active.background = _texBtnHi;
_tabActiveStyle = new GUIStyle(_tabStyle)
{
normal = { background = _texBtnHi, textColor = Color.white }
};
FreezeGuiStyleStates(_tabActiveStyle);
_tabActiveStyle.hover.background = _texBtnHi;
_tabActiveStyle.active.background = _texBtnHi;
// Derived from the tab style, so it inherits the tab's alignment, padding and clipping, and
// overrides size and height.
_btnStyle = new GUIStyle(_tabStyle)
{
fontSize = Mathf.RoundToInt((mob ? 19f : 24f) * s),
fixedHeight = mob ? 42 : 56
};
FreezeGuiStyleStates(_btnStyle);
_btnStyle.hover.background = _texBtnHi;
_btnStyle.active.background = _texBtnHi;
_closeBtnStyle = new GUIStyle(_btnStyle)
{
fontSize = Mathf.RoundToInt((mob ? 28f : 40f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleCenter,
fixedHeight = 0f,
fixedWidth = 0f
};
FreezeGuiStyleStates(_closeBtnStyle);
_closeBtnStyle.hover.background = _texBtnHi;
_closeBtnStyle.active.background = _texBtnHi;
int boxFont = Mathf.RoundToInt((mob ? 26f : 34f) * s);
float boxSize = BoxSize;
float checkRowH = RowHeight;
// The checkbox styles are frozen and get no hover override, so they look the same under the
// pointer. Only the on and off variants differ.
_checkBoxOffStyle = new GUIStyle(_btnStyle)
{
fontSize = boxFont,
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleCenter,
normal = { background = _texCheckOff, textColor = new Color(0.75f, 0.8f, 0.9f) },
fixedHeight = boxSize,
fixedWidth = boxSize,
padding = new RectOffset(0, 0, 0, 0)
};
FreezeGuiStyleStates(_checkBoxOffStyle);
_checkBoxOnStyle = new GUIStyle(_checkBoxOffStyle)
{
normal = { background = _texCheckOn, textColor = Color.white }
};
FreezeGuiStyleStates(_checkBoxOnStyle);
int checkFont = Mathf.RoundToInt((mob ? 17f : 26f) * s);
// The background is null so only the row texture drawn by DrawCheckToggle shows behind the label.
// Word wrap lets long labels use two lines inside the fixed row height.
_checkLabelStyle = new GUIStyle(_btnStyle)
{
fontSize = checkFont,
alignment = TextAnchor.MiddleLeft,
normal = { background = null, textColor = new Color(0.91f, 0.89f, 0.92f) },
fixedHeight = checkRowH,
padding = new RectOffset(
Mathf.RoundToInt(8f * s),
Mathf.RoundToInt(10f * s),
Mathf.RoundToInt(6f * s),
Mathf.RoundToInt(6f * s)),
wordWrap = true
};
FreezeGuiStyleStates(_checkLabelStyle);
_checkLabelOnStyle = new GUIStyle(_checkLabelStyle)
{
normal = { background = null, textColor = Color.white }
};
FreezeGuiStyleStates(_checkLabelOnStyle);
_toggleStateStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 13f : 16f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleRight,
normal = { textColor = new Color(1f, 0.48f, 0.50f) }
};
_labelStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 16f : 24f) * s),
normal = { textColor = new Color(0.91f, 0.89f, 0.93f) },
richText = true,
wordWrap = true
};
_skinCardStyle = new GUIStyle(GUI.skin.button)
{
normal = { background = _texBtn, textColor = Color.white },
hover = { background = _texBtnHi, textColor = Color.white },
active = { background = _texBtnHi, textColor = Color.white },
padding = new RectOffset(
Mathf.RoundToInt(6f * s),
Mathf.RoundToInt(6f * s),
Mathf.RoundToInt(6f * s),
Mathf.RoundToInt(6f * s))
};
FreezeGuiStyleStates(_skinCardStyle);
_skinCardStyle.hover.background = _texBtnHi;
_skinCardStyle.active.background = _texBtnHi;
_skinCardLabelStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 13f : 16f) * s),
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleCenter,
clipping = TextClipping.Clip,
wordWrap = false,
normal = { textColor = new Color(0.94f, 0.96f, 0.98f) }
};
_skinMetaLabelStyle = new GUIStyle(GUI.skin.label)
{
fontSize = Mathf.RoundToInt((mob ? 11f : 13f) * s),
alignment = TextAnchor.MiddleCenter,
clipping = TextClipping.Clip,
wordWrap = false,
normal = { textColor = new Color(0.62f, 0.69f, 0.74f) }
};
// The ESP nick styles keep fixed pixel sizes here. GetEspNickStyle replaces the font size on each
// use.
_espNickStyle = new GUIStyle(GUI.skin.label)
{
fontSize = 13,
fontStyle = FontStyle.Bold,
alignment = TextAnchor.MiddleCenter,
normal = { textColor = Color.white, background = _texEspNickBg },
padding = new RectOffset(4, 4, 2, 2),
wordWrap = false,
clipping = TextClipping.Overflow
};
Font espFont = ResolveEspGuiFont();
if (espFont != null)
_espNickStyle.font = espFont;
_espNickStyleSmall = new GUIStyle(_espNickStyle)
{
fontSize = 11
};
_bigSliderStyle = new GUIStyle(GUI.skin.horizontalSlider)
{
fixedHeight = BigSliderHeight,
margin = new RectOffset(4, 4, 8, 8),
normal = { background = _texSliderTrack }
};
_bigSliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb)
{
fixedWidth = 34f,
fixedHeight = 34f,
normal = { background = _texSliderThumb }
};
_guiReady = true;
}
private static void EnsureStaticTextures()
{
// The textures are static and built once, then shared by every menu instance. Style rebuilds never
// recreate them.
if (_staticTexReady) return;

_texPanelBg = MakeOutlinedTex(
new Color(0.035f, 0.035f, 0.045f, 0.99f),
new Color(0.14f, 0.14f, 0.17f, 1f),
2);
_texBtn = MakeRoundedTex(
new Color(0.075f, 0.075f, 0.09f, 0.99f),
new Color(0.17f, 0.17f, 0.20f, 1f),
2, 5);
_texBtnHi = MakeRoundedTex(
new Color(0.63f, 0.13f, 0.17f, 1f),
new Color(0.98f, 0.34f, 0.37f, 1f),
2, 5);
_texCheckOff = MakeRoundedTex(
new Color(0.075f, 0.075f, 0.09f, 0.99f),
new Color(0.23f, 0.23f, 0.27f, 1f),
2, 6);
_texCheckOn = MakeRoundedTex(
new Color(0.68f, 0.14f, 0.18f, 1f),
new Color(0.98f, 0.40f, 0.42f, 1f),
2, 6);
_texSliderTrack = MakeTex(4, 4, new Color(0.19f, 0.19f, 0.22f, 1f));
_texSliderThumb = MakeTex(4, 4, new Color(0.96f, 0.29f, 0.33f, 1f));
_texEspNickBg = MakeTex(2, 2, new Color(0f, 0f, 0f, 0.62f));
_staticTexReady = true;
}
private static Texture2D MakeTex(int w, int h, Color col)
{
// Fills every pixel with one colour. Apply uploads the pixel data so the texture can be drawn.
Color[] pix = new Color[w * h];
for (int i = 0; i < pix.Length; i++) pix[i] = col;
var tex = new Texture2D(w, h);
tex.SetPixels(pix);
tex.Apply();
return tex;
}
private static Texture2D GetCachedColorTex(Color col)
{
// Keys by Color32, so colours that round to the same 8-bit channels share one texture.
Color32 key = col;
if (_colorTexCache.TryGetValue(key, out var tex) && tex != null)
return tex;

tex = MakeTex(2, 2, col);
// When the cache holds more than 128 entries it is emptied completely before the new one is added.
if (_colorTexCache.Count > 128)
_colorTexCache.Clear();
_colorTexCache[key] = tex;
return tex;
}
private static Texture2D MakeOutlinedTex(Color fill, Color outline, int border)
{
const int sz = 16;
// The border is clamped to 1–8 on the 16-pixel texture. With border 2, columns and rows 0–1 and
// 14–15 are outline and the rest is fill.
border = Mathf.Clamp(border, 1, sz / 2);
var tex = new Texture2D(sz, sz);
Color[] pix = new Color[sz * sz];
for (int y = 0; y < sz; y++)
for (int x = 0; x < sz; x++)
{
bool edge = x < border || y < border || x >= sz - border || y >= sz - border;
pix[y * sz + x] = edge ? outline : fill;
}
tex.SetPixels(pix);
tex.Apply();
// Clamp wrapping keeps stretched edge pixels from sampling the opposite side.
tex.wrapMode = TextureWrapMode.Clamp;
return tex;
}
private static Texture2D MakeRoundedTex(Color fill, Color outline, int border, int radius)
{
const int sz = 32;
var tex = new Texture2D(sz, sz);
Color[] pix = new Color[sz * sz];
// The radius is clamped to 1–15 so the four corner arcs never overlap on the 32-pixel texture.
float r = Mathf.Clamp(radius, 1, sz / 2 - 1);
float innerR = Mathf.Max(1f, r - border);
for (int y = 0; y < sz; y++)
for (int x = 0; x < sz; x++)
{
// dx and dy measure how far a pixel lies past the corner circle's centre, and are zero in the
// straight middle band. With radius 5 and border 2, pixel (0,0) is about 7.07 away and clear,
// (2,2) is about 4.24 away and outline, and (4,4) is about 1.41 away and fill.
float dx = Mathf.Max(Mathf.Max(r - x, 0f), x - (sz - 1 - r));
float dy = Mathf.Max(Mathf.Max(r - y, 0f), y - (sz - 1 - r));
float dist = Mathf.Sqrt(dx * dx + dy * dy);
if (dist > r)
pix[y * sz + x] = Color.clear;
else
pix[y * sz + x] = dist > innerR ? outline : fill;
}
tex.SetPixels(pix);
tex.Apply();
tex.wrapMode = TextureWrapMode.Clamp;
return tex;
}
private static void FreezeGuiStyleStates(GUIStyle style)
{
if (style == null) return;
// Points every state at the normal look, so presses, hover and focus do not change how the style
// is drawn.
style.onNormal = style.normal;
style.hover = style.normal;
style.onHover = style.normal;
style.active = style.normal;
style.onActive = style.normal;
style.focused = style.normal;
style.onFocused = style.normal;
}
private static void DrawRectOutline(Rect r, Color color, float thickness)
{
// One white 1×1 texture is tinted through GUI.color. The four strips lie inside the rect, so the
// outline does not grow its bounds.
if (_lineTex == null) _lineTex = MakeTex(1, 1, Color.white);
Color prev = GUI.color;
GUI.color = color;
// top
GUI.DrawTexture(new Rect(r.x, r.y, r.width, thickness), _lineTex);
// bottom
GUI.DrawTexture(new Rect(r.x, r.yMax - thickness, r.width, thickness), _lineTex);
// left
GUI.DrawTexture(new Rect(r.x, r.y, thickness, r.height), _lineTex);
// right
GUI.DrawTexture(new Rect(r.xMax - thickness, r.y, thickness, r.height), _lineTex);
GUI.color = prev;
}
private static void DrawLineGui(Vector2 p1, Vector2 p2, Color color, float width)
{
if (_lineTex == null) _lineTex = MakeTex(1, 1, Color.white);
Matrix4x4 oldMat = GUI.matrix;
Color prev = GUI.color;
GUI.color = color;
float angle = Mathf.Atan2(p2.y - p1.y, p2.x - p1.x) * Mathf.Rad2Deg;
float dist = Vector2.Distance(p1, p2);
// Rotates the GUI matrix about p1 and draws a horizontal strip as long as the segment. The width
// extends to one side of the line rather than being centred. The old matrix and colour are
// restored afterwards.
GUIUtility.RotateAroundPivot(angle, p1);
GUI.DrawTexture(new Rect(p1.x, p1.y, dist, width), _lineTex);
GUI.matrix = oldMat;
GUI.color = prev;
}
private static void DrawRectGui(Rect r, Color color)
{
if (_fillTex == null) _fillTex = MakeTex(1, 1, Color.white);
Color prev = GUI.color;
GUI.color = color;
GUI.DrawTexture(r, _fillTex);
GUI.color = prev;
}
/// <summary>
/// Mobile scale follows screen width against 1080 but stays within ±4%. A 1920-wide screen gives
/// 1.78, clamped to 1.04. Desktop is always 1.
/// </summary>
private float UiScale => IsMobileUiTarget() ? Mathf.Clamp(Screen.width / 1080f, 0.96f, 1.04f) : 1f;
private float Scaled(float v) => v * UiScale;
private float RowHeight => IsMobileUiTarget() ? 46f : 64f;
private float BoxSize => IsMobileUiTarget() ? 42f : CheckBoxSize;
private float MenuMaxScroll(float viewportHeight)
{
// With a 500 viewport and 1200 content the maximum is 700. Because EffectiveMenuContentHeight
// never drops below viewport + 1, short content still allows one pixel.
return Mathf.Max(0f, EffectiveMenuContentHeight(viewportHeight) - viewportHeight);
}

/// <summary>Пока вкладка перерисовывается, берём высоту прошлого кадра.</summary>
private float EffectiveMenuContentHeight(float viewportHeight)
{
return Mathf.Max(_menuContentHeight, _menuContentHeightLastGood, viewportHeight + 1f);
}
private void ClampMenuScroll(float viewportHeight)
{
// Pins the scroll to the allowed range after the content height or viewport changes.
_scroll.y = Mathf.Clamp(_scroll.y, 0f, MenuMaxScroll(viewportHeight));
}
private static bool IsScrollEvent(Event e) =>
e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag || e.type == EventType.MouseUp);

private static bool IsScrollWheelEvent(Event e) => e != null && e.type == EventType.ScrollWheel;
/// <summary>
/// Left (0) and middle (2) mouse buttons count as scroll-drag buttons.
/// </summary>
private static bool IsMenuScrollButton(int button) => button == 0 || button == 2;
private void HandleMenuScrollDrag(Rect areaGuiLocal, ref Vector2 scroll, float contentHeight, ref ScrollDragState drag)
{
// Scrolling is ignored while a slider holds capture, so dragging a slider thumb does not also move
// the menu.
if (_sliderCapturing)
return;

Event e = Event.current;
if (e == null) return;

// The area is converted to screen space so wheel and drag hit tests use the same coordinates as
// the screen variant below.
Rect hit = GUIUtility.GUIToScreenRect(areaGuiLocal);
if (IsScrollWheelEvent(e))
{
HandleMenuScrollWheelScreen(hit, ref scroll, contentHeight);
return;
}

if (!IsScrollEvent(e))
return;

ApplyMenuScrollEvent(hit, ref scroll, contentHeight, ref drag, e);
}
/// <summary>
/// Takes a rect that is already in screen space and handles only mouse down, drag and up. Wheel
/// events are not handled here.
/// </summary>
private void HandleMenuScrollDragScreen(Rect areaScreen, ref Vector2 scroll, float contentHeight, ref ScrollDragState drag)
{
if (_sliderCapturing)
return;

Event e = Event.current;
if (e == null || !IsScrollEvent(e))
return;

ApplyMenuScrollEvent(areaScreen, ref scroll, contentHeight, ref drag, e);
}
}

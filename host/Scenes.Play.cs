// A part of the host's scene table: the menu's mode and map buttons (play panel and create-server panel).
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private const string ModeButton = "UnityEngine.UI.Image+UnityEngine.UI.Button";

        // The play panel's mode buttons are named after the modes' codes (GameType.buttonName); under them the list of
        // the mode's maps. The create-server panel's map tab holds a "<code>_CREATE" button per mode and a
        // "<MAP_NAME>_CREATE" button per map.
        private static readonly (string Owner, string Field, string Place, string[] Parts)[] PlayLayout =
        {
            ("TallaFen.TS.UI.PlayPanelBindings", "gameModesCanvas", null, new[]
            {
                "TDM:" + ModeButton, "DM:" + ModeButton, "BM:" + ModeButton, "SG:" + ModeButton, "new2027:" + ModeButton,
                "MapsScrollView:UnityEngine.UI.ScrollRect",
            }),
            ("TallaFen.TS.UI.ServerCreationPanelBindings", "mapControllerRoom", null, new[]
            {
                "TDM_CREATE:" + ModeButton, "DM_CREATE:" + ModeButton, "BM_CREATE:" + ModeButton, "SG_CREATE:" + ModeButton,
                "new2027_CREATE:" + ModeButton, "SAND_YARDS_CREATE:" + ModeButton, "STALKER_COURSE_CREATE:" + ModeButton,
            }),
        };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void PlayData(string scene, IList<Component> objects)
        {
            PlayPanelBindings play = objects.OfType<PlayPanelBindings>().FirstOrDefault();
            if (play == null)
            {
                return;
            }
            // The maps' scroll view shows its cards in its content.
            ScrollRect maps = play.GameModesCanvas.transform.Find("MapsScrollView").GetComponent<ScrollRect>();
            maps.content = (RectTransform)SceneChild(maps.transform, "Content").transform;
            // A map's card (Resources "UI/btn_select_map1"): its picture, its name, the button that picks it, the mark of the pick.
            GameObject card = SceneBuilder.Prefab("btn_select_map1", typeof(RectTransform), typeof(MapSelectionCardView));
            foreach (string part in new[] { "LOGO_MAP_LIST:UnityEngine.UI.Image", "Map_name:UnityEngine.UI.Text", "btn_select_map:" + ModeButton,
                "selected_map_toggle:UnityEngine.UI.Image" })
            {
                SceneChild(card.transform, part.Split(':')[0], part.Split(':')[1].Split('+').Select(Resolve).ToArray());
            }
            Resources.Register("UI/btn_select_map1", card);
        }
    }
}

// A part of the host's scene table: what a match needs: GameManager's data in "Loading" and the map scenes, the map's layout.
using System;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using UnityEngine;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Scene, string[][] Objects)[] MatchObjects = { };

        private static readonly (string Owner, string Field, string[] Scripts)[] MatchPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] MatchLayout = { };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void MatchData(string scene, IList<Component> objects)
        {
            GameManager gm = objects.OfType<GameManager>().FirstOrDefault();
            if (gm == null)
            {
                return;
            }
            // The modes, each played by its behaviour on the GameTypeHolder; a mode's button is named after its code.
            Transform holder = gm.transform.Find("GameTypeHolder");
            GameType Mode(string name, string code, Type behaviour) => new GameType
            {
                GameTypeFullName = name, GameTypeLoadName = code, buttonName = code, availableMapIndices = new[] { 0 },
                GameTypeBehaviour = (Behaviour)holder.GetComponent(behaviour),
            };
            gm.GameTypeList = new[]
            {
                Mode("Team Deathmatch", "TDM", typeof(TDM)), Mode("Gun Game", "DM", typeof(GG)), Mode("Bomb", "BM", typeof(BombModeGameLogic)),
                Mode("Stalker", "SG", typeof(StalkerManager)), Mode("Безумный Санта", "new2027", typeof(New2027MadSantaGameLogic)),
            };
            // Per mode, in GameTypeList's order: minutes and score.
            gm.TimeLimits = new[] { 10f, 10f, 20f, 10f, 10f };
            gm.ScoreLimits = new[] { 50, 30, 8, 10, 10 };
            gm.MapList = new[] { new MapSettings { MapName = "Sand Yards" } };
            // The fallback loading panel is stored hidden (LoadingScreenPanel is the one shown).
            gm.LoadingPanel.SetActive(false);
        }
    }
}

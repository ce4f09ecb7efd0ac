// A part of the host's scene table: what a match needs: GameManager's data in "Loading" and the map scenes, the map's layout.
using System.Collections.Generic;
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
        }
    }
}

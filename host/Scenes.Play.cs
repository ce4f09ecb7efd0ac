// A part of the host's scene table: the menu's mode and map buttons (play panel and create-server panel).
using System.Collections.Generic;
using UnityEngine;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Scene, string[][] Objects)[] PlayObjects = { };

        private static readonly (string Owner, string Field, string[] Scripts)[] PlayPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] PlayLayout = { };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void PlayData(string scene, IList<Component> objects)
        {
        }
    }
}

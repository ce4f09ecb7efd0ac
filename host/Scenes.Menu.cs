// A part of the host's scene table: the menu's, the account's and the social views' data, rows and the buttons that only a scene file wires.
using System.Collections.Generic;
using UnityEngine;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Scene, string[][] Objects)[] MenuObjects = { };

        private static readonly (string Owner, string Field, string[] Scripts)[] MenuPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] MenuLayout = { };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void MenuData(string scene, IList<Component> objects)
        {
        }
    }
}

// A part of the host's scene table: the menu's skin and case tables and what the items' views need.
using System.Collections.Generic;
using UnityEngine;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Scene, string[][] Objects)[] ItemsObjects = { };

        private static readonly (string Owner, string Field, string[] Scripts)[] ItemsPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] ItemsLayout = { };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void ItemsData(string scene, IList<Component> objects)
        {
        }
    }
}

// A part of the host's scene table: the in-match scenes' buttons and templates that only a scene file wires.
using System.Collections.Generic;
using UnityEngine;

namespace TallaFen.Host
{
    public static partial class Scenes
    {
        private static readonly (string Scene, string[][] Objects)[] InMatchObjects = { };

        private static readonly (string Owner, string Field, string[] Scripts)[] InMatchPrefabs = { };

        private static readonly (string Owner, string Field, string Place, string[] Parts)[] InMatchLayout = { };

        /// <summary>What the scene file sets on the scene's objects (after their fields are filled, before they wake).</summary>
        private static void InMatchData(string scene, IList<Component> objects)
        {
        }
    }
}

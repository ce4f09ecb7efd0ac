using System;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// A player model for the match, its flyby (spawn camera) model and the admin skin texture.
    /// </summary>
    [Serializable]
    public class PlayerModelPair
    {
        public GameObject gameModel;
        public GameObject flybyModel;
        public Texture2D adminSkinTexture;
    }
}

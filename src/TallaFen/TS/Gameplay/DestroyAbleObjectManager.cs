/*
 * Spawns destructible props as networked scene objects by prefab name and keeps each returned
 * object in CurrentDestroyAbleObjects; instance is assigned in Start.
 */
using System.Collections.Generic;
using UnityEngine;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.Gameplay
{
    public class DestroyAbleObjectManager : MonoBehaviour
    {
        public static DestroyAbleObjectManager instance;
        public GameObject[] AvailableProps;

        void Start()
        {
            instance = this;
        }

        public List<GameObject> CurrentDestroyAbleObjects = new List<GameObject>();


        public void Init()
        {
            // Spawns a single prop, AvailableProps entry 0, at (-7,1,0).
            SpawnObject(0, new Vector3(-7, 1, 0), Quaternion.identity);
        }

        public void SpawnObject(int index, Vector3 position, Quaternion rotation) 
        {
            // Only the prefab's name is passed to MultiplayerNetwork.InstantiateSceneObject.
            var GO = MultiplayerNetwork.InstantiateSceneObject(AvailableProps[index].name, position, rotation, 0, null);
            CurrentDestroyAbleObjects.Add(GO);
        }
    }
}

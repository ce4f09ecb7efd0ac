/*
 * Holds the shared notice manager and two transport objects, and exposes the most recently
 * awakened instance through the static get. The first instance is kept across scene loads as the
 * persistent one. Later instances still take over get but are not destroyed, and OnDestroy hands
 * get back to the persistent instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;



namespace TallaFen.TS.Services
{
    public class ServiceManager : MonoBehaviour
    {
        public NoticeManager NoticeManager;
        /// <summary>
        /// Each instance builds its own pair of transports, and its OnDestroy calls DestroyWS on
        /// both of them.
        /// </summary>
        public UdpGameTransport UdpGameTransport = new UdpGameTransport();
        public UdpGameTransport GameServer = new UdpGameTransport();
        public static ServiceManager get;
        public static bool instanceExists = false;



        private static ServiceManager persistent;

        public void Awake()
        {
            if (!instanceExists)
            {
                instanceExists = true;
                DontDestroyOnLoad(gameObject);
                persistent = this;
            }
            get = this;

        }

        public void BindNoticeManager(NoticeManager noticeManager)
        {
            // A null argument leaves the current NoticeManager in place rather than clearing it.
            if (noticeManager != null)
            {
                NoticeManager = noticeManager;
            }
        }

        /// <summary>
        /// A later instance held in get hands get back to the persistent one; only the persistent
        /// instance clears the flag. Every instance shuts down both transports.
        /// </summary>
        private void OnDestroy()
        {
            if (get == this)
            {
                get = persistent != this ? persistent : null;
            }
            if (persistent == this)
            {
                persistent = null;
                instanceExists = false;
            }
            UdpGameTransport.DestroyWS();
            GameServer.DestroyWS();
        }
    }
}

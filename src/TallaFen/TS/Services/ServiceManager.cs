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
        public UdpGameTransport UdpGameTransport = new UdpGameTransport();
        public UdpGameTransport GameServer = new UdpGameTransport();
        public static ServiceManager get;
        public static bool instanceExists = false;



        /// <summary>
        /// get always points to the newest instance, while only the first instance is marked
        /// DontDestroyOnLoad.
        /// </summary>
        public void Awake()
        {
            if (!instanceExists)
            {
                instanceExists = true;
                DontDestroyOnLoad(gameObject);
            }
            get = this;

        }

        /// <summary>
        /// Null is ignored so the current NoticeManager is kept.
        /// </summary>
        public void BindNoticeManager(NoticeManager noticeManager)
        {
            if (noticeManager != null)
            {
                NoticeManager = noticeManager;
            }
        }

        /// <summary>
        /// Only the instance held in get clears the static state, but every instance shuts down
        /// both transports.
        /// </summary>
        private void OnDestroy()
        {
            if (get == this)
            {
                get = null;
                instanceExists = false;
            }
            UdpGameTransport.DestroyWS();
            GameServer.DestroyWS();
        }
    }
}

// Test support: the stand-in servers run in the test process (the web backend on a free loopback
// port; the sockets on the ports that the scripts name, with TS_SERVER_HOST pointing them at this
// machine), the scripts are pointed at them as README's settings point the host, and the engine
// stand-in's frame loop runs on the test thread. Every test class that uses it is in the "Game" collection.
using System;
using System.IO;
using TallaFen.StandIn.Servers;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TallaFen.Tests
{
    public sealed class GameFixture : IDisposable
    {
        public GameFixture()
        {
            Servers = ServerHost.Start(0, SocialPort, DonationPort, GameUdpPort, 0);
            Environment.SetEnvironmentVariable("TS_BACKEND_URL", Servers.HttpUrl);
            Environment.SetEnvironmentVariable("TS_SERVER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("TS_DEV_AUTH_URL", Servers.DevAuthUrl);
            UnityWebRequest.BackendOverride = Servers.HttpUrl;
            DataDir = Path.Combine(Path.GetTempPath(), "ts-tests-" + Guid.NewGuid().ToString("N"));
            Application.SetPersistentDataPath(DataDir);
            Host.Scenes.Register();
        }

        /// <summary>The socket ports that the scripts name (PlayerStatusManager).</summary>
        public const int SocialPort = 8888;
        public const int DonationPort = 8890;
        public const int GameUdpPort = 8882;

        public ServerHost Servers { get; }

        public Store Store => Servers.Store;

        public string DataDir { get; }

        /// <summary>Clears the engine and the local data between tests (the servers keep their store).</summary>
        public void Reset()
        {
            EngineLoop.BindMainThread();
            EngineLoop.Reset();
            PlayerPrefs.DeleteAll();
            // The player's stored setting: the menu's test-server toggle off, so that the client plays on the
            // stand-in game server (a test that plays on the project's own room server turns it on).
            PlayerPrefs.SetInt(TallaFen.TS.Multiplayer.MultiplayerSettings.UseTestServerPreferenceKey, 0);
            foreach (string file in Directory.GetFiles(DataDir))
            {
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            Servers.Dispose();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}

// Test support of the menu-social tests: a signed-in user in the main menu (reached from the
// program's start), other players on the social socket, and reads of fields a scene file sets.
using System;
using System.Reflection;
using TallaFen.StandIn.Servers;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using Xunit;
using MenuUi = TallaFen.TS.UI.Menu;

namespace TallaFen.Tests.MenuSocial
{
    internal static class MenuClient
    {
        public static User NewUser(GameFixture fixture)
        {
            string nick = "ms" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return fixture.Store.AddUser(nick + "@test.example", "pw", nick);
        }

        /// <summary>A new user with a stored session, taken by the program's start to the main menu with its sockets up.</summary>
        public static MenuUi SignedIn(GameFixture fixture, out User user)
        {
            user = NewUser(fixture);
            return SignedIn(fixture, user);
        }

        public static MenuUi SignedIn(GameFixture fixture, User user)
        {
            fixture.Reset();
            MultiplayerNetwork.PrepareForReconnect();
            Start.Client.LaunchInMenu(fixture, user);
            Assert.True(EngineLoop.RunUntil(() => MenuUi.Instance?.testServer?.IsReadyToSend == true
                && MenuUi.Instance.gameServer?.IsReadyToSend == true, 20f), "menu sockets not ready");
            EngineLoop.RunFrames(10);
            return MenuUi.Instance;
        }

        /// <summary>A clan that the first user founded and the others joined.</summary>
        public static Clan AddClan(GameFixture fixture, User owner, params User[] members)
        {
            var clan = new Clan { Id = 100000 + new System.Random().Next(900000), OwnerId = owner.Id, Name = "Clan" + owner.Id, Tag = "Z" + System.Guid.NewGuid().ToString("N").Substring(0, 3), Type = "open" };
            clan.Members.Add(new ClanMember { UserId = owner.Id, Role = "admin" });
            foreach (User member in members)
                clan.Members.Add(new ClanMember { UserId = member.Id });
            lock (fixture.Store.Sync)
                fixture.Store.Clans[clan.Id] = clan;
            return clan;
        }

        /// <summary>Runs frames until the condition holds; the limit leaves a loaded machine time for the servers' answers (it returns as soon as it holds).</summary>
        public static void Until(Func<bool> condition, string what, float seconds = 20f)
        {
            Assert.True(EngineLoop.RunUntil(condition, seconds), what);
        }

        public static T Get<T>(object owner, string name)
        {
            Member(owner.GetType(), name, out FieldInfo f, out PropertyInfo p);
            return (T)(f != null ? f.GetValue(f.IsStatic ? null : owner) : p.GetValue(owner));
        }

        private static void Member(Type type, string name, out FieldInfo field, out PropertyInfo property)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                field = t.GetField(name, all);
                property = t.GetProperty(name, all);
                if (field != null || property != null)
                    return;
            }
            throw new MissingMemberException(type.Name, name);
        }
    }
}

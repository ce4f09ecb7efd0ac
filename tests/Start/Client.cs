// Runs the client as a user does (the host's start, clicks on what the scenes wire) and reads what it shows.
using System;
using System.Linq;
using System.Reflection;
using TallaFen.StandIn.Servers;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace TallaFen.Tests.Start
{
    internal static class Client
    {
        /// <summary>What every test starts from: no session, no link, an empty clipboard.</summary>
        public static void Reset(GameFixture fixture)
        {
            fixture.Reset();
            SessionManager.ClearSession();
            Application.absoluteURL = "";
            GUIUtility.systemCopyBuffer = "";
            if (SimpleFileBrowser.FileBrowser.IsOpen)
                SimpleFileBrowser.FileBrowser.Cancel();
        }

        public static User NewUser(GameFixture fixture, string password = "secret1")
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            return fixture.Store.AddUser(id + "@mail.test", password, "P" + id);
        }

        /// <summary>A fresh launch of the client (objects of the last run gone, files and prefs kept).</summary>
        public static LoadingScript Launch()
        {
            EngineLoop.Reset();
            LoadingScript.ResetForNewLoadingScene();
            Host.Program.Start(false);
            return UnityEngine.Object.FindFirstObjectByType<LoadingScript>();
        }

        public static bool SignInShown(LoadingScript loading, float seconds = 20f) =>
            EngineLoop.RunUntil(() => loading.signInViewPanel.activeInHierarchy, seconds);

        /// <summary>The main menu is up and its start has run (it wires its buttons once its socket is up).</summary>
        public static bool InMenu(float seconds = 20f)
        {
            bool ready = EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" && Menu.Instance != null
                && Menu.Instance.passTimeText.text == "0:00", seconds);
            EngineLoop.RunFrames(2);
            return ready;
        }

        /// <summary>The user signed in earlier (a stored session): the start takes the client to the main menu.</summary>
        public static void LaunchInMenu(GameFixture fixture, User user)
        {
            SessionManager.SaveSession(user.Id, fixture.Store.CreateSession(user.Id), "manual", user.Nickname);
            Launch();
            Assert.True(InMenu(), "main menu not reached");
        }

        /// <summary>Opens the sign-in wizard from the sign-in view, as its button does.</summary>
        public static AuthWizardController OpenWizard(LoadingScript loading)
        {
            Assert.True(SignInShown(loading));
            loading.openAuthWizardButton.onClick.Invoke();
            Assert.True(loading.authWizard.IsOpen);
            return loading.authWizard;
        }

        /// <summary>Types into the wizard's field of this key (the fields are rebuilt on each step).</summary>
        public static void Type(AuthWizardController wizard, string key, string text)
        {
            Assert.True(EngineLoop.RunUntil(() => Children(wizard.inputsContainer).Count(t => t.name == "input_" + key) == 1, 20f));
            Transform field = Children(wizard.inputsContainer).Single(t => t.name == "input_" + key);
            field.GetComponent<TMP_InputField>().text = text;
        }

        /// <summary>Clicks the wizard's n-th button of the current step (their labels are text the scene's prefab would hold).</summary>
        public static void Click(AuthWizardController wizard, int index)
        {
            EngineLoop.RunFrames(1);
            Children(wizard.buttonsContainer).ElementAt(index).GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>The notice panel's header, or null while it is hidden.</summary>
        public static string Notice => NoticeManager.Instance != null && NoticeManager.Instance.update_content.activeSelf
            && NoticeManager.Instance.updateHeaderText.text.Length > 0 ? NoticeManager.Instance.updateHeaderText.text : null;

        public static string NoticeBody => NoticeManager.Instance.updateMainText.text;

        public static void ClickNotice(int index)
        {
            EngineLoop.RunFrames(1);
            Children(NoticeManager.Instance.noticeButtonsContainer).ElementAt(index).GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>A serialized field a scene file sets (or a test reads) that the class keeps private.</summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        private static Transform[] Children(Transform parent) =>
            Enumerable.Range(0, parent.childCount).Select(parent.GetChild).ToArray();
    }
}

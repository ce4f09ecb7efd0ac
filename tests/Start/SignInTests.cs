// The start and the sign-in jobs, run from the client's start against the stand-in servers.
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Items;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TallaFen.Tests.Start
{
    /// <summary>
    /// Launches the client against the fixture's servers and checks each way past the loading
    /// scene. The cases cover the version gate's notices, resuming a stored session, a ban found in
    /// the menu and at the next start, and preloading the account into the menu. They also cover
    /// the sign-in wizard's password, mailed-code, registration-link, password-reset and
    /// external-code paths, the older registration form, and logout. Most steps go through Client's
    /// helpers, which invoke the buttons the scenes wire, then pump the engine loop until the menu,
    /// a notice or the store changes.
    /// </summary>
    [Collection("Game")]
    public class SignInTests
    {
        private readonly GameFixture fixture;

        public SignInTests(GameFixture fixture)
        {
            this.fixture = fixture;
            // Clears any stored session, so a launch reaches the sign-in view unless a test saves
            // one first.
            Client.Reset(fixture);
        }

        [Theory]
        [InlineData("maintenance", "Работы", 0, false)]
        [InlineData("outdated", "Доступно обновление", 1, true)]
        [InlineData("unsupported", "Обновление обязательно", -1, false)]
        public void VersionGateDecidesWhetherTheSignInViewComes(string state, string header, int button, bool signIn)
        {
            // A deep copy is edited and the finally block restores the saved object, so later
            // tests see the usual version gate.
            JObject saved = fixture.Store.VersionConfig;
            var config = (JObject)saved.DeepClone();
            // Maintenance turns on a notice whose header is the one expected. The other states
            // raise the latest version to 1.1.0 or 2.0.0, and the outdated state also lists the
            // running version as outdated.
            if (state == "maintenance")
                config["maintenance"] = new JObject { ["enabled"] = true, ["header"] = "Работы", ["message"] = "m", ["canPlay"] = false };
            else
                config["latest"] = state == "outdated" ? "1.1.0" : "2.0.0";
            if (state == "outdated")
                config["outdated"] = new JArray(Application.version);
            fixture.Store.VersionConfig = config;
            // The check result is kept in a static flag for the whole process; clearing it by
            // reflection makes this launch check again.
            typeof(LoadingScript).GetField("versionCheckedThisSession", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            try
            {
                LoadingScript loading = Client.Launch();
                Assert.True(EngineLoop.RunUntil(() => Client.Notice != null, 20f));
                Assert.Equal(header, Client.Notice);
                // The button index is -1 when the notice is left alone, as in the unsupported
                // case.
                if (button >= 0)
                    Client.ClickNotice(button);
                // When the sign-in view must not appear, the wait is cut to 1.5 seconds to keep
                // the negative cases short.
                Assert.Equal(signIn, Client.SignInShown(loading, signIn ? 20f : 1.5f));
                // Only the maintenance case requests a quit.
                Assert.Equal(state == "maintenance", EngineLoop.QuitRequested);
            }
            finally
            {
                fixture.Store.VersionConfig = saved;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoredSessionResumesOnlyWhileTheServerKnowsIt(bool live)
        {
            var user = Client.NewUser(fixture);
            // The store never issued "expired", so the server rejects it at start.
            string token = live ? fixture.Store.CreateSession(user.Id) : "expired";
            SessionManager.SaveSession(user.Id, token, "manual", user.Nickname);
            LoadingScript loading = Client.Launch();
            if (live)
            {
                Assert.True(Client.InMenu());
                Assert.Equal(user.Id, ProfileManager.instance.userId);
            }
            else
            {
                Assert.True(Client.SignInShown(loading));
                // A rejected token must also be cleared from the stored session.
                Assert.False(SessionManager.HasSession);
            }
        }

        [Fact]
        public void BanShowsInTheMenuAndBlocksTheNextStart()
        {
            var user = Client.NewUser(fixture);
            Client.LaunchInMenu(fixture, user);
            var checker = Object.FindFirstObjectByType<BanChecker>();
            // Banned on the server with no message to this client: the menu's periodic check finds it.
            lock (fixture.Store.Sync)
                (user.BanState, user.BanReason, user.BanDate, user.BanDurationMinutes) = (2, "cheats", System.DateTime.UtcNow, 90);
            Assert.True(EngineLoop.RunUntil(() => checker.banPanel.activeSelf, 20f));
            Assert.Equal("Причина: cheats", checker.banReasonText.text);
            Assert.Equal("Время до разбана: 1 час 30 минут", checker.banDurationText.text);

            Client.Launch();
            Assert.True(EngineLoop.RunUntil(() => Client.Notice != null, 20f));
            Assert.Equal("Учетная запись заблокирована", Client.Notice);
            Assert.Contains("cheats", Client.NoticeBody);
            // Sixty frames later the client is still on the Loading scene, so the ban notice halts
            // the start.
            EngineLoop.RunFrames(60);
            Assert.Equal("Loading", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void StartPreloadsTheAccountIntoTheMenu()
        {
            var user = Client.NewUser(fixture);
            var friend = Client.NewUser(fixture);
            lock (fixture.Store.Sync)
            {
                user.Gold = 250;
                user.Friends.Add(friend.Id);
                friend.Friends.Add(user.Id);
            }
            Client.LaunchInMenu(fixture, user);
            // The gold and the friend are set before launch, so both must come from the start's
            // load.
            Assert.True(EngineLoop.RunUntil(() => Inventory.instance != null && Inventory.instance.money == 250, 20f));
            Assert.Equal(user.Nickname, ProfileManager.instance.profileNameText.text);
            Assert.True(EngineLoop.RunUntil(() => Object.FindObjectsByType<FriendCard>(FindObjectsSortMode.None).Any(c => c.FriendId == friend.Id), 20f));
        }

        [Theory]
        [InlineData("email", "secret1", true)]
        [InlineData("nick", "secret1", true)]
        [InlineData("email", "wrong", false)]
        public void PasswordSignInReachesTheMenu(string by, string password, bool ok)
        {
            var user = Client.NewUser(fixture);
            var wizard = Client.OpenWizard(Client.Launch());
            // The email field also takes the nickname, which the "nick" case checks.
            Client.Type(wizard, "email", by == "email" ? user.Email : user.Nickname);
            Client.Type(wizard, "password", password);
            Client.Click(wizard, 0);
            // The failing case waits only 2 seconds for a menu that must not come, and the wizard
            // stays open.
            Assert.Equal(ok, Client.InMenu(ok ? 20f : 2f));
            // A session counts only when it is stored on the client and valid in the store.
            Assert.Equal(ok, SessionManager.HasSession && fixture.Store.IsValidSession(user.Id, SessionManager.SessionToken));
            Assert.Equal(!ok, wizard.IsOpen);
        }

        [Fact]
        public void MailedCodeSignsIn()
        {
            var user = Client.NewUser(fixture);
            var wizard = Client.OpenWizard(Client.Launch());
            Client.Type(wizard, "email", user.Email);
            // Button 1 of the first step asks for a mailed code instead of signing in with a
            // password.
            Client.Click(wizard, 1);
            Assert.True(EngineLoop.RunUntil(() => fixture.Store.LastMailTo(user.Email) != null, 20f));
            // Once the send cooldown is over, the code step's second button sends a new code.
            var first = fixture.Store.LastMailTo(user.Email);
            // Lets the send cooldown run out before the second send.
            EngineLoop.RunFrames(200, 0.33f);
            Client.Click(wizard, 1);
            // The code is typed once the wizard has the answer: while a request is out, it takes no click.
            Assert.True(EngineLoop.RunUntil(() => fixture.Store.LastMailTo(user.Email) != first && !Client.Field<bool>(wizard, "_busy"), 20f));
            Client.Type(wizard, "logincode", fixture.Store.LastMailTo(user.Email).Code);
            Client.Click(wizard, 0);
            Assert.True(Client.InMenu());
            Assert.Equal(user.Id, SessionManager.UserId);
        }

        [Fact]
        public void RegistrationLinkSignsInAndTheSessionResumesNextStart()
        {
            string email = System.Guid.NewGuid().ToString("N").Substring(0, 8) + "@mail.test";
            var wizard = Client.OpenWizard(Client.Launch());
            // Button 2 switches the wizard to registration, whose nick, email and password fields
            // are then rebuilt.
            Client.Click(wizard, 2);
            Client.Type(wizard, "nick", "N" + email.Substring(0, 8));
            Client.Type(wizard, "email", email);
            Client.Type(wizard, "password", "secret1");
            Client.Click(wizard, 0);
            Assert.True(EngineLoop.RunUntil(() => fixture.Store.LastMailTo(email) != null, 20f));
            // The account does not exist until the mailed link is opened.
            Assert.Null(fixture.Store.FindUser(email));

            Application.OpenDeepLink(fixture.Store.LastMailTo(email).Link);
            Assert.True(Client.InMenu());
            Assert.Equal(fixture.Store.FindUser(email).Id, SessionManager.UserId);

            // Clears the launch URL so the next start resumes from the stored session instead of
            // opening the link again.
            Application.absoluteURL = "";
            Client.Launch();
            Assert.True(Client.InMenu());
        }

        [Fact]
        public void ForgottenPasswordIsResetWithTheMailedCode()
        {
            var user = Client.NewUser(fixture);
            var wizard = Client.OpenWizard(Client.Launch());
            // The reset step's fixed fields are set directly, because Type only searches the
            // rebuilt inputs container.
            wizard.fixedEmailInput.text = user.Email;
            wizard.fixedSendCodeButton.onClick.Invoke();
            // The send button turning off is the sign that the code was sent and its mail is in
            // the store.
            Assert.True(EngineLoop.RunUntil(() => !wizard.fixedSendCodeButton.interactable, 20f));
            wizard.fixedCodeInput.text = fixture.Store.LastMailTo(user.Email).Code;
            Client.Type(wizard, "newpass", "better1");
            Client.Type(wizard, "confirmpass", "better1");
            Client.Click(wizard, 0);
            Assert.True(Client.InMenu());
            // The store holds the new password once the reset has signed in.
            Assert.Equal("better1", user.Password);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VkCodeSignsIn(bool deepLink)
        {
            var user = Client.NewUser(fixture);
            // A login code tied to this user in the store; both paths hand the same code to the
            // client.
            string code = "vk2." + user.Id;
            fixture.Store.AddExternalLoginCode(code, user.Id);
            LoadingScript loading = Client.Launch();
            Assert.True(Client.SignInShown(loading));
            if (deepLink)
            {
                Application.OpenDeepLink("tacticalshooter://auth/vk?code=" + code + "&device_id=d1");
            }
            else
            {
                loading.vkSignInButton.onClick.Invoke();
                Assert.StartsWith("https://id.vk.ru/authorize?", Application.LastOpenedUrl);
                // Takes the state parameter from the opened URL. The link put on the clipboard
                // carries the same state back to the client.
                string state = Application.LastOpenedUrl.Split('&').Single(p => p.StartsWith("state=")).Substring(6);
                GUIUtility.systemCopyBuffer = "tacticalshooter://auth/vk?code=" + code + "&device_id=d1&state=" + state;
            }
            Assert.True(Client.InMenu());
            Assert.Equal("vk", SessionManager.LoginMethod);
            Assert.Equal(user.Id, SessionManager.UserId);
        }

        [Theory]
        [InlineData(false, "Вы успешно зарегистрировались!")]
        [InlineData(true, "Пользователь с таким email уже существует.")]
        public void OldRegistrationFormCreatesTheAccount(bool taken, string shown)
        {
            // A taken case reuses an existing user's email; otherwise a new random one is made.
            string email = taken ? Client.NewUser(fixture).Email : System.Guid.NewGuid().ToString("N").Substring(0, 8) + "@mail.test";
            Client.Launch();
            var form = Object.FindFirstObjectByType<AccountManager>();
            // One frame lets the form's start run before its inputs are filled.
            EngineLoop.RunFrames(1);
            form.emailInput.text = email;
            form.passwordInput.text = "pw";
            form.nicknameInput.text = "N" + email.Substring(0, 8);
            form.phoneInput.text = "+7900";
            form.continueButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => (taken ? form.errorText : form.feedbackText).text == shown, 20f));
            // The phone is stored only for the new account; in the taken case the existing user's
            // phone stays empty.
            Assert.Equal(taken ? "" : "+7900", fixture.Store.FindUser(email).Phone);
        }

        [Fact]
        public void LogoutEndsTheSessionAndAnotherAccountSignsIn()
        {
            var first = Client.NewUser(fixture);
            var second = Client.NewUser(fixture);
            Client.LaunchInMenu(fixture, first);
            // Keeps the first token so the test can check that the server ends it.
            string token = SessionManager.SessionToken;
            ProfileManager.instance.logoutButton.onClick.Invoke();
            LoadingScript loading = null;
            Assert.True(EngineLoop.RunUntil(() => (loading = Object.FindFirstObjectByType<LoadingScript>()) != null, 20f));
            Assert.True(Client.SignInShown(loading));
            // Logout must also invalidate the token on the server side.
            Assert.True(EngineLoop.RunUntil(() => !fixture.Store.IsValidSession(first.Id, token), 20f));

            var wizard = Client.OpenWizard(loading);
            Client.Type(wizard, "email", second.Email);
            Client.Type(wizard, "password", "secret1");
            Client.Click(wizard, 0);
            Assert.True(Client.InMenu());
            Assert.True(EngineLoop.RunUntil(() => ProfileManager.instance.profileNameText.text == second.Nickname, 20f));
            // The logout marker key must be gone once the second account has signed in.
            Assert.False(PlayerPrefs.HasKey("AccountSwitch_LogoutUserId"));
        }
    }
}

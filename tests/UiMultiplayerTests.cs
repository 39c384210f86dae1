/*
 * These tests cover qol's menu branding and its Steam mod verification. The menu tests build a
 * small canvas in the main-menu scene through InScene. That helper drains every bounded wait
 * before and after each test, so coroutines from earlier starts or tests can't see a test's
 * settings or objects. Each test changes static flags, the local Steam id, the watermark settings
 * or scene objects, and puts them back in a finally block. Other helpers read embedded resources
 * and dispatch lobby callbacks directly, and log counts are compared before and after, because the
 * fixture's log is shared.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Host;
using qol;
using qol.Multiplayer;
using qol.UI.Branding;
using qol.Utilities;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Shares the fixture and runs serially, since the scene, statics and log are shared.
    /// </summary>
    [Collection("Plugins")]
    public class UiMultiplayerTests
    {
        /// <summary>
        /// The object name the watermark gets; the tests find watermarks by it.
        /// </summary>
        private const string Watermark = "QOL Version Watermark";
        private readonly PluginsFixture fixture;

        public UiMultiplayerTests(PluginsFixture fixture) { this.fixture = fixture; }

        private static QOLPlugin Plugin => Object.FindObjectOfType<QOLPlugin>();
        /// <summary>
        /// Reads the plug-in's private static logger, so VersionWatermark can be re-initialized
        /// with it.
        /// </summary>
        private static ManualLogSource QolLog => Traverse.Create(typeof(QOLPlugin)).Field<ManualLogSource>("logger").Value;
        /// <summary>
        /// Embedded resources are named with the "qol.Resources." prefix followed by the file name.
        /// </summary>
        private static Stream Resource(string name) => typeof(QOLPlugin).Assembly.GetManifestResourceStream("qol.Resources." + name);
        private static bool Pending(CSteamID id) => ModVerificationManager.IsVerificationPending(id.m_SteamID);

        /// <summary>
        /// Dispatches a lobby data update straight to the callback listeners.
        /// </summary>
        private static void Raise(CSteamID lobby, CSteamID member, byte success) =>
            Callback<LobbyDataUpdate_t>.Dispatch(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDMember = member.m_SteamID, m_bSuccess = success });

        private sealed class Menu
        {
            public GameObject canvas;
            public Image background, button, panel;
            public Text label;
        }

        /// <summary>
        /// Parents without keeping world position, so the child takes the parent's space.
        /// </summary>
        private static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        // The objects the themer, background manager and watermark look up: a root canvas above the game's MainMenu.
        private static Menu BuildMenu()
        {
            var m = new Menu { canvas = new GameObject("Canvas", typeof(Canvas)) };
            Child<global::MainMenu>(m.canvas.transform, "MainMenu");
            m.background = Child<Image>(m.canvas.transform, "Background");
            m.button = Child<Image>(m.canvas.transform, "Button");
            m.label = Child<Text>(m.button.transform, "Label");
            m.panel = Child<Image>(m.canvas.transform, "Panel");
            return m;
        }

        // Loads a scene as the game does (its objects exist when sceneLoaded fires) and runs a few frames. Before setup and
        // after, every bounded wait (10 s) is let run out, so no earlier coroutine (DelayedStart included) sees the test's
        // settings or this scene, and none outlives it.
        private static void InScene(Action setup, Action build, Action check)
        {
            PlayerLoop.Run(11f);
            setup?.Invoke();
            PlayerLoop.LoadScene(PluginHost.MainMenuScene, build);
            PlayerLoop.Run(0.1f);
            try { check(); }
            finally { PlayerLoop.Run(11f); }
        }

        /// <summary>
        /// Counts Info lines containing the text in the whole shared log.
        /// </summary>
        private int Info(string text) => fixture.Count(LogLevel.Info, text);

        [Fact]
        public void Q9_OwnMemberDataUpdateEndsVerificationOthersLeaveItPending()
        {
            CSteamID saved = SteamUser.localID, lobby = new CSteamID(109775240000000901);
            CSteamID own = new CSteamID(76561198000000901), other = new CSteamID(76561198000000902), failed = new CSteamID(76561198000000903);
            int selfLogs = fixture.Count(LogLevel.Warning, "Self member data updated - qol = " + QOLPlugin.PluginVersion);
            try
            {
                // Verification starts out pending for the local id; setting its own "qol" member
                // data to the plug-in version ends it and logs the self warning once more.
                SteamUser.localID = own;
                Assert.True(Pending(own));
                SteamMatchmaking.SetLobbyMemberData(lobby, "qol", QOLPlugin.PluginVersion);
                Assert.False(Pending(own));
                Assert.Equal(selfLogs + 1, fixture.Count(LogLevel.Warning, "Self member data updated - qol = " + QOLPlugin.PluginVersion));

                // Another member's update, successful or not, never reaches the manager.
                Raise(lobby, other, 1);
                Raise(lobby, other, 0);
                Assert.True(Pending(other));
                Assert.Equal(1, fixture.Count(LogLevel.Warning, $"Player ({other}) data updated"));
                Assert.Equal(0, fixture.Count(LogLevel.Info, $"SteamID: {other}") + fixture.Count(LogLevel.Error, $"SteamID: {other}"));

                SteamUser.localID = failed;
                // A failed update for the local member ends its pending verification and logs both
                // errors once.
                Raise(lobby, failed, 0);
                Assert.False(Pending(failed));
                Assert.Equal(1, fixture.Count(LogLevel.Error, $"Lobby data update FAILED - LobbyID: {lobby}, MemberID: {failed}"));
                Assert.Equal(1, fixture.Count(LogLevel.Error, $"[ModVerification] Member data update failed for SteamID: {failed}"));
            }
            finally { SteamUser.localID = saved; }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Q5_Q6_SceneLoadThemesAndMarksTheMenuOnAClientOnly(bool client)
        {
            bool saved = QOLPlugin.notDedicatedServer;
            // A font with this name exists during the scene, and the assertions expect both the
            // menu label and the watermark to use it.
            var font = new Font("Barlow-Regular");
            Menu m = null;
            int themes = Info("[MenuThemer] Applied scene theme"), backgrounds = Info("[BackgroundManager] Menu background set to");
            try
            {
                InScene(() =>
                {
                    QOLPlugin.notDedicatedServer = client;
                    // Fills the PathLookup cache before the load; the check shows the load empties
                    // it on client and server alike.
                    PathLookup.Find("LoadingScreen", true);
                }, () => m = BuildMenu(), () =>
                {
                    // Theme, background and watermark each happen once on a client and not at all
                    // on a server.
                    int once = client ? 1 : 0;
                    Assert.Empty(Traverse.Create(typeof(PathLookup)).Field<IDictionary>("cache").Value);
                    Assert.Equal(themes + once, Info("[MenuThemer] Applied scene theme"));
                    Assert.Equal(backgrounds + once, Info("[BackgroundManager] Menu background set to"));
                    Text[] marks = m.canvas.GetComponentsInChildren<Text>().Where(t => t.name == Watermark).ToArray();
                    Assert.Equal(once, marks.Length);
                    if (!client)
                    {
                        // On a server the menu keeps its sprite, font and colour as built.
                        Assert.Null(m.background.sprite);
                        Assert.Null(m.label.font);
                        Assert.Equal(Color.white, m.button.color);
                        return;
                    }
                    Assert.Contains(m.background.sprite.texture.name, QOLPlugin.backgroundNames);
                    Assert.Equal(Color.white, m.background.color);
                    Assert.Equal((font, font), (marks[0].font, m.label.font));
                    Assert.Equal($"qol v{QOLPlugin.PluginVersion}", marks[0].text);
                    Assert.Equal(QOLPlugin.primaryWhite, m.label.color);
                    Assert.Equal(QOLPlugin.primaryGreen, m.button.color);
                    Assert.Equal(QOLPlugin.secondaryWhite, m.panel.color);
                });
            }
            finally
            {
                QOLPlugin.notDedicatedServer = saved;
                Object.Destroy(font);
                if (m != null) Object.Destroy(m.canvas);
            }
        }

        [Fact]
        public void Q6_WatermarkFallsBackToOsArial13WithoutAGameFont()
        {
            // Only an unrelated font exists, so the watermark falls back to Arial at size 13.
            var other = new Font("Roboto");
            Menu m = null;
            try
            {
                InScene(null, () => m = BuildMenu(), () =>
                {
                    Font font = m.canvas.GetComponentsInChildren<Text>().Single(t => t.name == Watermark).font;
                    Assert.Equal(("Arial", 13), (font.name, font.fontSize));
                });
            }
            finally
            {
                Object.Destroy(other);
                if (m != null) Object.Destroy(m.canvas);
            }
        }

        // Beta builds mark the scene's one watermark, however often AddWhenReady runs; trailer mode has none.
        [Theory]
        [InlineData(true, false, "qol v1.1.8.0 BETA")]
        [InlineData(false, true, null)]
        public void WatermarkOncePerSceneBetaMarkedNoneInTrailerMode(bool beta, bool trailer, string expected)
        {
            GameObject canvas = null;
            try
            {
                // Sets beta or trailer mode before the scene; AddWhenReady is then run once more
                // on top of the scene load's own run.
                InScene(() => VersionWatermark.Initialize(QolLog, beta, trailer, "qol"), () => canvas = new GameObject("Canvas", typeof(Canvas)), () =>
                {
                    CoroutineRunner.Instance.StartCoroutine(VersionWatermark.AddWhenReady(true, () => null));
                    PlayerLoop.Run(0.1f);
                    // Beta gives one watermark with the suffix; trailer mode gives none.
                    Assert.Equal(expected == null ? new string[0] : new[] { expected },
                        canvas.GetComponentsInChildren<Text>().Where(t => t.name == Watermark).Select(t => t.text));
                });
            }
            finally
            {
                // Puts back the plug-in's own settings for later tests.
                VersionWatermark.Initialize(QolLog, QOLPlugin.isBeta, QOLPlugin.isTrailer, QOLPlugin.guid2);
                Object.Destroy(canvas);
            }
        }

        [Fact]
        public void Q3_LoadingScreenGetsOneSpritePerBackgroundAtTheImagesSize()
        {
            PlayerLoop.Run(0.1f); // DelayedStart's client stages are a frame apart
            LoadingScreen screen = Resources.FindObjectsOfTypeAll<LoadingScreen>().First();
            Sprite[] sprites = Traverse.Create(screen).Field<Sprite[]>("backgrounds").Value;
            // One sprite per background name, in the same order.
            Assert.Equal(QOLPlugin.backgroundNames, sprites.Select(s => s.texture.name));
            foreach (Sprite s in sprites)
            {
                var png = new MemoryStream();
                Resource(s.texture.name).CopyTo(png);
                // A PNG's IHDR holds width and height, big-endian, at bytes 16 and 20.
                int w = BinaryPrimitives.ReadInt32BigEndian(png.ToArray().AsSpan(16)), h = BinaryPrimitives.ReadInt32BigEndian(png.ToArray().AsSpan(20));
                // Each sprite covers its whole texture, and the texture keeps the PNG's own size.
                Assert.Equal((w, h, 0f, 0f, (float)w, (float)h), (s.texture.width, s.texture.height, s.rect.x, s.rect.y, s.rect.width, s.rect.height));
            }
            // The background fitter keeps a 16:9 ratio.
            Assert.Equal(16f / 9f, screen.transform.Find("background").GetComponent<AspectRatioFitter>().aspectRatio);
        }

        [Fact]
        public void Q44_HintsComeFromTheEmbeddedCsvBeforeAwakeReadsThem()
        {
            string csv = new StreamReader(Resource("hints2.csv")).ReadToEnd();
            var hints = new GameObject("hints").AddComponent<HintsTipsDisplay>();
            // The component's CSV already holds the embedded text once AddComponent has returned,
            // and so once its Awake has run.
            Assert.Equal(csv, hints.hintsCSV.text);
            Object.Destroy(hints.gameObject);
        }
    }
}

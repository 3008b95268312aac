/*
 * Covers the plug-in settings object end to end. ApplyNode reads config values with fallbacks and
 * clamps, and Save and Load round-trip through a settings.cfg under the application root.
 * ResetToDefaults restores defaults but keeps the route choice and the shared address, and Loc
 * picks a string table from the game language. These tests change process-wide state, so the
 * language test restores English afterwards.
 */
using System.IO;
using Glissade3D;
using KSP.Localization;
using UnityEngine;
using Xunit;

namespace Glissade3D.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ApplyNodeFallsBackClampsAndTakesTheEndSizeFromTheWidthJustRead()
        {
            // End width 5 and a shared address are set first, so the test can see both overwritten
            // by a node that names neither key.
            GatesSettings settings = new GatesSettings { DefaultEndWidth = 5f, SharedBaseUrl = "http://old/" };
            // One node hits every fallback: angleDeg stands in for the angle, values are out of
            // range, 'wide' and NaN cannot be used, and the key name is lower case.
            settings.ApplyNode(RouteTests.Node("angleDeg = 120", "defaultWidth = 30", "height = 12", "spacing = wide",
                "defaultSpacing = NaN", "toggleKey = f5", "autoRoute = yes", "showGates = false", "windowX = 10", "windowW = 900"));
            // 120 clamps to 90, and spacing ends at 500 because neither 'wide' nor NaN is
            // accepted.
            Assert.Equal((90.0, 30f, 12f, 500f), (settings.DefaultAngle, settings.DefaultWidth, settings.DefaultHeight, settings.DefaultSpacing));
            // The end size comes from the width and height read in this same node (30, 12), not
            // from the 5 set beforehand.
            Assert.Equal((30f, 12f), (settings.DefaultEndWidth, settings.DefaultEndHeight));
            // The key name matches regardless of case, and 'yes' reads as true.
            Assert.Equal((KeyCode.F5, true, false), (settings.ToggleKey, settings.AutoRoute, settings.ShowGates));
            // A width of 900 clamps to 540, and a node without sharedBaseUrl clears the old
            // address to empty.
            Assert.Equal((10f, 540f, ""), (settings.WindowX, settings.WindowW, settings.SharedBaseUrl));
            // With both keys present defaultAngle wins and -200 clamps to -90, while an unknown
            // key name leaves the previous F5 in place.
            settings.ApplyNode(RouteTests.Node("defaultAngle = -200", "angleDeg = 5", "toggleKey = NoSuchKey"));
            Assert.Equal((-90.0, KeyCode.F5), (settings.DefaultAngle, settings.ToggleKey));
        }

        [Fact]
        public void SettingsSaveAndLoadBackWithTheSharedAddressEscaped()
        {
            // A fresh root has no settings file, so Load returns defaults with angle 3.
            KSPUtil.ApplicationRootPath = StorageTests.Temp();
            Assert.Equal(3.0, GatesSettings.Load().DefaultAngle);
            GatesSettings settings = new GatesSettings
            {
                DefaultAngle = 4.25, ToggleKey = KeyCode.G, SharedBaseUrl = "http://127.0.0.1:8080/a b?x=1#f", ActiveRouteId = "r1", AutoRoute = false
            };
            settings.Save();
            string text = File.ReadAllText(Path.Combine(KSPUtil.ApplicationRootPath, "PluginData", "Glissade3D", "settings.cfg"));
            // The address is stored percent-encoded (':' as %3A, space as %20, '#' as %23), and
            // lines end with a bare newline.
            Assert.Contains("sharedBaseUrl = http%3A%2F%2F127.0.0.1%3A8080%2Fa%20b%3Fx%3D1%23f\n", text);
            Assert.Contains("toggleKey = G\n", text);
            // Loading decodes the address back to the exact original string.
            GatesSettings loaded = GatesSettings.Load();
            Assert.Equal((4.25, KeyCode.G, settings.SharedBaseUrl, "r1", false),
                (loaded.DefaultAngle, loaded.ToggleKey, loaded.SharedBaseUrl, loaded.ActiveRouteId, loaded.AutoRoute));
            // NormalizeBaseUrl trims spaces and appends a trailing slash, while a non-http scheme
            // or a relative path yields empty.
            Assert.Equal(("http://h/x/", "", ""), (SharedInstaller.NormalizeBaseUrl(" http://h/x "),
                SharedInstaller.NormalizeBaseUrl("ftp://h/"), SharedInstaller.NormalizeBaseUrl("relative/path")));
        }

        [Fact]
        public void ResetKeepsTheChoiceAndTheSharedAddress()
        {
            GatesSettings settings = new GatesSettings
            {
                DefaultAngle = 7, ToggleKey = KeyCode.G, DebugLog = true, ActiveRouteId = "r1", AutoRoute = false, SharedBaseUrl = "http://h/"
            };
            // Angle goes back to 3, the key to Y and debug logging to off; ActiveRouteId,
            // AutoRoute and SharedBaseUrl stay as set.
            settings.ResetToDefaults();
            Assert.Equal((3.0, KeyCode.Y, false), (settings.DefaultAngle, settings.ToggleKey, settings.DebugLog));
            Assert.Equal(("r1", false, "http://h/"), (settings.ActiveRouteId, settings.AutoRoute, settings.SharedBaseUrl));
        }

        [Fact]
        public void LanguagesMapToTheirTablesAndFallBackToEnglish()
        {
            try
            {
                // Full tags and bare codes both select a table and case is ignored ('ES-mx');
                // Korean, one-letter, empty and null languages fall back to English.
                foreach (var (language, body) in new[]
                {
                    ("de-DE", "Körper"), ("de", "Körper"), ("zh-TW", "天体"), ("pt-PT", "Corpo"), ("ES-mx", "Cuerpo"),
                    ("ko", "Body"), ("d", "Body"), ("", "Body"), (null, "Body")
                })
                {
                    Localizer.CurrentLanguage = language;
                    // Initialize must run after each language change, since Get reads whatever
                    // table it loaded.
                    Loc.Initialize();
                    Assert.Equal(body, Loc.Get("body"));
                }
                // A key missing from the table comes back unchanged.
                Assert.Equal("foo", Loc.Get("foo"));
            }
            finally
            {
                // The last case leaves the language null, so English is restored for any later
                // test that reads Loc.
                Localizer.CurrentLanguage = "en-us";
                Loc.Initialize();
            }
        }
    }
}

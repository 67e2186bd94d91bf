using System.Linq;
using Callaro.Prototype;
using TMPro;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class LanguageTests
    {
        static string[] Labels(PrototypeSession session) =>
            session.Frontend.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();

        [Fact]
        public void SettingsSwitchTheMenuBetweenEnglishAndCzech()
        {
            var session = Colony.Open();
            Colony.Click(Colony.FindButton("Settings"));
            Colony.Click(Colony.FindButton("Czech"));
            Assert.Contains("Nastavení", Labels(session));
            Assert.Equal("cs", PlayerPrefs.GetString("Callaro.Language"));
            Colony.Click(Colony.FindButton("Back"));
            Assert.Contains("Začít hru", Labels(session));

            // A new session reads the stored language before it builds its labels.
            EngineLoop.Reset();
            session = Colony.Open(fresh: false);
            Assert.Contains("Začít hru", Labels(session));
            Assert.Equal("cs", GameText.Language);

            GameText.SetLanguage("xx");
            Assert.Equal("cs", GameText.Language);
            Assert.Equal("cs", PlayerPrefs.GetString("Callaro.Language"));

            Colony.Click(Colony.FindButton("Settings"));
            Colony.Click(Colony.FindButton("English"));
            Colony.Click(Colony.FindButton("Back"));
            Assert.Contains("Start Game", Labels(session));
            Assert.DoesNotContain("Začít hru", Labels(session));
        }
    }
}

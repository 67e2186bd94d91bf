/*
 * This test switches the interface language through the settings menu and checks that the choice
 * is saved in PlayerPrefs under "Callaro.Language". A new session started after EngineLoop.Reset
 * reads the stored code before it builds its labels. An unknown code leaves both the current
 * language and the stored value as they were.
 */
using System.Linq;
using Callaro.Prototype;
using TMPro;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void SettingsSwitchTheMenuBetweenEnglishAndCzech()
        {
            var session = Colony.Open();
            Colony.Click(Colony.FindButton("Settings"));
            // Labels change as soon as Czech is chosen, including the settings title, and the code
            // "cs" is stored.
            Colony.Click(Colony.FindButton("Czech"));
            Assert.Contains("Nastavení", Colony.Texts(session.Frontend));
            Assert.Equal("cs", PlayerPrefs.GetString("Callaro.Language"));
            Colony.Click(Colony.FindButton("Back"));
            Assert.Contains("Začít hru", Colony.Texts(session.Frontend));

            // A new session reads the stored language before it builds its labels.
            EngineLoop.Reset();
            session = Colony.Open(fresh: false);
            Assert.Contains("Začít hru", Colony.Texts(session.Frontend));
            Assert.Equal("cs", GameText.Language);

            // "xx" is not a supported language, so SetLanguage keeps "cs" in memory and in
            // PlayerPrefs.
            GameText.SetLanguage("xx");
            Assert.Equal("cs", GameText.Language);
            Assert.Equal("cs", PlayerPrefs.GetString("Callaro.Language"));

            Colony.Click(Colony.FindButton("Settings"));
            Colony.Click(Colony.FindButton("English"));
            Colony.Click(Colony.FindButton("Back"));
            // Switching back to English relabels the menu and leaves no Czech label behind.
            Assert.Contains("Start Game", Colony.Texts(session.Frontend));
            Assert.DoesNotContain("Začít hru", Colony.Texts(session.Frontend));
        }
    }
}

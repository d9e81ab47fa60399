using System;
using System.IO;
using System.Linq;
using SimpleHQ;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleHQ.Tests
{
    /// <summary>A fresh world and session per test, driven as the example drives it; the plugin is
    /// loaded once per process (PatchAll must run once).</summary>
    internal static class World
    {
        private static bool _loaded;

        internal static string Data { get; private set; }

        internal static void New(string save = "LCSaveFile1", bool keepData = false)
        {
            if (!keepData || Data == null) Data = Path.Combine(Path.GetTempPath(), "simplehq-tests", Guid.NewGuid().ToString("N"));
            StubWorld.Build(Data, save);
            StubWorld.ListPlugin("local.simplehq", "SimpleHQ", "0.4.20");
            // The whitelist bridge looks for the SimpleSell assembly once per process: load it first.
            SimpleSell.WhitelistInfo.Ids.Clear();
            if (!_loaded)
            {
                _loaded = true;
                var bepinex = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(bepinex);
                bepinex.AddComponent<Plugin>();
            }
            ModConfig.AutoDeposit.Value = false;
            ModConfig.IncludeCruiser.Value = true;
            ModConfig.PrivateLobbiesOnly.Value = true;
            ModConfig.KeepOnShip.Value = "Shotgun, Kitchen knife";
            ModConfig.ClearChatOnLaunch.Value = true;
            ModConfig.AllSuits.Value = false;
            ModConfig.ShowBankOnTerminal.Value = true;
            StubWorld.LoadSave();
            StubWorld.StartSession(true);
        }

        /// <summary>The chat as a player reads it, without the colour tags.</summary>
        internal static string[] Chat() => StubWorld.Hud.ChatMessageHistory
            .Select(l => System.Text.RegularExpressions.Regex.Replace(l, "</?(color|size)[^>]*>", "")).ToArray();

        internal static string LastChat() => Chat().LastOrDefault() ?? "";
    }
}

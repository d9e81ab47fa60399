/*
 * Entry point: Awake stores the instance and logger, binds the config, then applies every Harmony
 * patch in the assembly, so no patch runs before its settings exist.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace SimpleHQ
{
    [BepInPlugin("local.simplehq", "SimpleHQ", "0.4.20")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        internal static new ManualLogSource Logger { get; private set; }

        private readonly Harmony _harmony = new Harmony("local.simplehq");

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            ModConfig.Init(Config);
            _harmony.PatchAll();
            Logger.LogInfo("SimpleHQ v0.4.20 loaded.");
        }
    }
}

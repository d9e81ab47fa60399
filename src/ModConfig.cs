/*
 * Binds the mod's settings to the BepInEx config file and answers whether a scrap item is on the
 * keep-on-ship list. Init has to run before any entry is read, since every property stays null
 * until then. IsKeptOnShip re-splits the current KeepOnShip value on every call instead of caching
 * a parsed list. So the list it checks is always the value the entry holds at that moment. The
 * entries are grouped into the General, Bank and Tournament sections.
 */
using BepInEx.Configuration;
using System;

namespace SimpleHQ
{
    internal static class ModConfig
    {
        internal static ConfigEntry<string> CommandPrefix { get; private set; }
        internal static ConfigEntry<string> AltCommandPrefix { get; private set; }
        internal static ConfigEntry<string> KeepOnShip { get; private set; }
        internal static ConfigEntry<bool> IncludeCruiser { get; private set; }
        internal static ConfigEntry<bool> ShowBankOnTerminal { get; private set; }
        internal static ConfigEntry<bool> ClearChatOnLaunch { get; private set; }
        internal static ConfigEntry<bool> PrivateLobbiesOnly { get; private set; }
        internal static ConfigEntry<bool> AutoDeposit { get; private set; }
        internal static ConfigEntry<bool> AllSuits { get; private set; }
        internal static ConfigEntry<bool> ArenaSaves { get; private set; }

        /// <summary>
        /// Each Bind reads the entry from its section, or creates it with the given default and
        /// description when absent. The property then holds that entry for the rest of the session.
        /// </summary>
        internal static void Init(ConfigFile file)
        {
            CommandPrefix = file.Bind("General", "CommandPrefix", "/", "Prefix for chat commands (e.g. /bank).");
            AltCommandPrefix = file.Bind("General", "AltCommandPrefix", "!", "Second prefix that always works, e.g. !bank. Use it if /bank says 'unknown command': another chat mod is taking every '/' message first. Leave empty to disable.");
            KeepOnShip = file.Bind("Bank", "KeepOnShip", "Shotgun, Kitchen knife", "Scrap that /bank deposit never takes, comma separated item names. Weapons you still want to use.");
            IncludeCruiser = file.Bind("Bank", "IncludeCruiser", true, "Also deposit scrap sitting in the Company Cruiser, like /sell does.");
            AutoDeposit = file.Bind("Bank", "AutoDeposit", false, "Deposit all scrap on the ship into the bank at the end of each day, just before the game saves in orbit. Same items as /bank deposit all. Toggle in-game: /bank auto on|off.");
            ClearChatOnLaunch = file.Bind("Tournament", "ClearChatOnLaunch", true, "Wipe the chat for everyone when the lever is pulled on a tournament run, so the setup talk is not sitting over a scored landing. /clear does it at any time.");
            AllSuits = file.Bind("Tournament", "AllSuits", false, "Put every suit on the rack whenever a tournament kit is applied, even if the kit doesn't ask for it (a kit can also ask: \"suits\" in the builder). The added suits are taken back when the tournament ends and are never written to the save.");
            ShowBankOnTerminal = file.Bind("Bank", "ShowBankOnTerminal", true, "Show the bank's value beside the credits at the top right of the terminal.");
            ArenaSaves = file.Bind("General", "ArenaSaves", true, "Treat a save marked as a PVP arena as one: the crew bank and tournament mode stay out of it.");
            PrivateLobbiesOnly = file.Bind("Bank", "PrivateLobbiesOnly", true, "The bank only works while the lobby is not public. Banked scrap is kept, just locked, while public.");
        }

        /// <summary>
        /// Matches whole names, ignoring case, against the comma-separated list. With "Shotgun,
        /// Kitchen knife", the pieces "Shotgun" and " Kitchen knife" are trimmed, so "kitchen
        /// KNIFE" returns true but "Knife" returns false. Blank pieces from ",," or a trailing
        /// comma are skipped, so they match nothing. A null or empty item name is never kept. A
        /// null setting counts as an empty list.
        /// </summary>
        internal static bool IsKeptOnShip(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return false;
            var names = (KeepOnShip.Value ?? "").Split(',');
            foreach (var raw in names)
            {
                string n = raw.Trim();
                if (n.Length == 0) continue;
                if (string.Equals(n, itemName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}

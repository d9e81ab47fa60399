using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core
{
    // The "PVP arena" marker. Drop SimpleHQ/<saveName>.arena.txt, and that save becomes an arena:
    // the crew bank and tournament mode stay out of it.
    // Re-checked each time the lobby's save file is known.
    internal static class ArenaMarker
    {
        internal static string Folder { get { return Path.Combine(Application.persistentDataPath, "SimpleHQ"); } }
        // The save's name, so Refusal can name the exact marker file.
        internal static string CurrentSaveName { get { return GameNetworkManager.Instance?.currentSaveFileName; } }
        internal static string PathFor(string saveName) { return Path.Combine(Folder, saveName + ".arena.txt"); }

        internal static bool Active { get; private set; }

        internal static void Refresh()
        {
            // Cleared first, so a client, a missing save name or a read error all leave the marker
            // off.
            Active = false;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only the host checks for the file; on clients Active is always false.
                if (nm == null || !nm.IsHost) return;
                string name = CurrentSaveName;
                Active = !string.IsNullOrEmpty(name) && File.Exists(PathFor(name));
                if (Active) Plugin.Logger.LogInfo("[Arena] " + name + " is marked as a PVP arena (" + PathFor(name) + "): the crew bank and tournament mode stay out of it.");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[Arena] couldn't read the marker: " + e);
            }
        }

        internal static string Refusal(string what)
        {
            // Null means allowed; callers treat a non-null string as the message to show.
            return Active ? "This save is marked as a PVP arena: " + what + " is off here. Delete SimpleHQ/" + CurrentSaveName + ".arena.txt to use it as a normal save." : null;
        }
    }
}

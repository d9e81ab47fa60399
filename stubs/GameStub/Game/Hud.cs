// Stand-in for the game's HUD (see README): the chat (its history, the text box and the chat RPCs
// that carry a typed line to the host and back), tips and banners, and the quota popup's texts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public List<string> ChatMessageHistory = new List<string>();
    public TextMeshProUGUI chatText;
    public Animator reachedProfitQuotaAnimator;
    public TextMeshProUGUI newProfitQuotaText;
    public TextMeshProUGUI reachedProfitQuotaBonusText;
    public AudioSource UIAudio;
    public AudioClip reachedQuotaSFX;
    /// <summary>Tips and global notifications as shown, oldest first (the host's part prints them).</summary>
    public List<string> Shown = new List<string>();

    private void Awake() { Instance = this; }

    /// <summary>The local player sends a chat line: it goes to the host's chat RPC.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        if (playerId == -1) { AddTextMessageServerRpc(chatMessage); return; }
        AddPlayerChatMessageServerRpc(chatMessage, playerId);
    }

    /// <summary>A player's chat line reaching the host; shown with the sender's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddPlayerChatMessageServerRpc(string chatMessage, int playerId)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || playerId < 0 || playerId >= sor.allPlayerScripts.Length) return;
        AddChatMessage(chatMessage, sor.allPlayerScripts[playerId].playerUsername, playerId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTextMessageServerRpc(string chatMessage) { AddChatMessage(chatMessage); }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        string line = string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage;
        if (dontRepeat && ChatMessageHistory.Count > 0 && ChatMessageHistory[ChatMessageHistory.Count - 1] == line) return;
        ChatMessageHistory.Add(line);
        if (chatText != null) chatText.text = string.Join("\n", ChatMessageHistory);
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Shown.Add("[tip] " + headerText + ": " + bodyText);
    }

    public void DisplayGlobalNotification(string displayText) { Shown.Add("[notice] " + displayText); }
}

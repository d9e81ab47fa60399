// Stand-in for the game's terminal (see README): the screen text, what the player typed
// (textAdded), the game's own parser (a moon's name gives its route page, anything else is not
// understood), the credits, shop and order fields.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyRerouteToMoon = -1;
    /// <summary>
    /// The parser here always clears the screen and only knows moon names; typed commands such as
    /// confirm or buy come back as not understood.
    /// </summary>
    public int displayPlanetInfo = -1;
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public bool terminalInUse;
    public TextMeshProUGUI topRightText;
    public int groupCredits;
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int orderedVehicleFromTerminal = -1;
    public bool vehicleInDropship;
    public int numberOfItemsInDropship;

    /// <summary>The player pressed Enter: the game parses what was typed and shows the node it returns.</summary>
    public void OnSubmit()
    {
        var node = ParsePlayerSentence();
        LoadNewNode(node);
        textAdded = 0;
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string screen = screenText.text;
        int added = Mathf.Clamp(textAdded, 0, screen.Length);
        string typed = RemovePunctuation(screen.Substring(screen.Length - added)).Trim();
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.clearPreviousText = true;
        var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : new SelectableLevel[0];
        var level = typed.Length < 3 ? null : levels.FirstOrDefault(l => l != null &&
            MoonWord(l.PlanetName).StartsWith(typed.Split(' ')[0]));
        if (level != null)
        {
            node.buyRerouteToMoon = -2;
            node.displayPlanetInfo = level.levelID;
            node.displayText = "\n\nRoute to " + level.PlanetName + "?\nPlease CONFIRM or DENY.\n\n";
            return node;
        }
        node.displayText = "\n\n[The word \"" + typed + "\" is not understood here.]\n\n";
        return node;
    }

    private static string MoonWord(string planet)
    {
        string[] words = planet.ToLowerInvariant().Split(' ');
        return words[words.Length - 1];
    }

    public string RemovePunctuation(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s) if (!char.IsPunctuation(c)) sb.Append(c);
        return sb.ToString().ToLower();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (terminalInUse && topRightText != null) topRightText.text = "$" + groupCredits;
    }

    /// <summary>
    /// numItemsInShip is ignored here, and the call only sets this instance's credits; a Netcode
    /// ClientRpc called on the host runs on every client.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; }
}

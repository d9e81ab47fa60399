using System;

namespace SimpleHQ.Core;

/// <summary>
/// What a sent kit asks for.
/// </summary>
[Serializable]
public class Kit
{
    public string name;
    public string format;     // "1o", "<n>q" or "<n>c" — see QuotaCount/CircuitDays
    public bool hardcore;
    public bool deathsEndRun;
    public int players;       // 0/absent = no crew limit; else started lobbies must hold exactly this many
    public int minPlayers;    // 0 = no lower bound
    public int maxPlayers;    // 0 = no upper bound
    public string moon;
    public int seed;          // 0 = random
    public string weather;
    public int credits;
    public bool cruiser;      // a cruiser aboard
    public bool suits;        // every suit on the rack
    [NonSerialized] public bool decorAll;       // "decor: all" — spawn the whole catalogue
    [NonSerialized] public string[] decor;      // decorations to hang home, by catalogue name
    public KitItem[] items;
    [NonSerialized] public KitDay[] days;   // one loadout per in-game day (a circuit's shape)
    [NonSerialized] public int[] quotas;

    /// The longest circuit, in in-game days.
    public const int MaxCircuitDays = 15;

    /// Why this crew size doesn't fit the kit, in words ("is for 2 player(s)",
    /// "needs at least 2 players"), or null. players = exact,
    /// minPlayers/maxPlayers = a range; none set = any size.
    public string CrewProblem(int lobby)
    {
        // An exact player count is checked before minPlayers and maxPlayers and overrides both.
        if (players > 0 && lobby != players) return "is for " + players + " player(s)";
        if ((minPlayers > 0 && lobby < minPlayers) || (maxPlayers > 0 && lobby > maxPlayers))
        {
            if (minPlayers > 0 && maxPlayers > 0) return "is for " + minPlayers + " to " + maxPlayers + " players";
            if (maxPlayers > 0) return "is for at most " + maxPlayers + " player(s)";
            return "needs at least " + minPlayers + " players";
        }
        return null;
    }

    /// 0 under "1o" (or no format) and for a circuit; n under "<n>q";
    /// -1 unrecognised.
    public int QuotaCount
    {
        get
        {
            // A missing or empty format is a one-off.
            var f = (format ?? "1o").Trim().ToLowerInvariant();
            if (f == "1o" || f == "") return 0;
            // A quota count is only taken from 1 to 20. "25q" falls through and returns -1.
            if (f.EndsWith("q") && int.TryParse(f.Substring(0, f.Length - 1), out var n) && n >= 1 && n <= 20)
                return n;
            // A valid circuit format such as "5c" returns 0 here, so it is not read as
            // unrecognised.
            return CircuitDays > 0 ? 0 : -1;
        }
    }

    /// A circuit's length in days ("<n>c"); 0 when format isn't a circuit.
    public int CircuitDays
    {
        get
        {
            var f = (format ?? "").Trim().ToLowerInvariant();
            // Circuits are only taken from 1 to 15 days. "20c" gives 0, and QuotaCount then
            // reports -1.
            if (!f.EndsWith("c") || !int.TryParse(f.Substring(0, f.Length - 1), out var n)
                || n < 1 || n > MaxCircuitDays) return 0;
            return n;
        }
    }

    public bool Circuit => CircuitDays > 0;

    /// <summary>
    /// An unrecognised format (-1) is neither a one-off nor a quota run.
    /// </summary>
    public bool OneOff => QuotaCount == 0 && !Circuit;

    public bool HasQuotas => QuotaCount > 0;

    /// True for a one-off or a circuit.
    public bool DayEndsLikeOneOff => OneOff || Circuit;

    public bool HasDecor => decorAll || (decor != null && decor.Length > 0);

    public string DecorLabel
        => decorAll ? "all decorations"
         : decor != null && decor.Length > 0 ? string.Join(", ", decor) : "no decorations";

    /// In-game days the format needs: one, three per quota, or a circuit's length.
    public int DaysNeeded => Circuit ? CircuitDays : (OneOff ? 1 : QuotaCount * 3);

    public string FormatName => (Circuit ? CircuitDays + "-day circuit"
                                : OneOff ? "one-off"
                                : QuotaCount + " quota" + (QuotaCount > 1 ? "s" : "")) +
                               (hardcore ? ", hardcore" : "") +
                               (deathsEndRun ? ", no deaths" : "");

    /// A circuit day's loadout, or the flat list outside a circuit.
    public KitItem[] ItemsFor(int day)
    {
        if (!Circuit) return items ?? Array.Empty<KitItem>();
        // Outside the range of days, or with no days given, the result is an empty loadout instead
        // of null.
        return DayAt(day)?.items ?? Array.Empty<KitItem>();
    }

    /// A circuit day's cruiser setting, or the flat one outside a circuit.
    public bool CruiserFor(int day) => Circuit ? (DayAt(day)?.cruiser ?? false) : cruiser;

    /// A circuit day's starting credits, or the flat value outside a circuit.
    public int CreditsFor(int day) => Circuit ? (DayAt(day)?.credits ?? 0) : credits;

    /// The name the kit gave this in-game day, or "Day n".
    public string DayName(int day)
    {
        var d = DayAt(day);
        // Day numbers start at 0, so day 0 is shown as "Day 1".
        return d != null && !string.IsNullOrWhiteSpace(d.name) ? d.name : "Day " + (day + 1);
    }

    KitDay DayAt(int day)
        => days != null && day >= 0 && day < days.Length ? days[day] : null;
}

/// <summary>A kit's item line, with the optional shell count.</summary>
[Serializable]
public class KitItem
{
    public string item;
    public int count;
    /// <summary>
    /// A value of 0 is a real setting for zero shells, and it is shown as "(0 shells)".
    /// </summary>
    public int shells = -1;  // loaded shells, -1 = not given

    public string Label => item + " x" + count + (shells >= 0 ? " (" + shells + " shell" + (shells == 1 ? "" : "s") + ")" : "");
}

/// <summary>
/// One in-game day's loadout in a circuit kit.
/// </summary>
public class KitDay
{
    public string moon;
    public int seed;          // 0 = random
    public string weather;
    public string name;       // shown instead of "Day n"
    public KitItem[] items;   // this day's own loadout
    public bool cruiser;
    public int credits;       // credits starting this day
}

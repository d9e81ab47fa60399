using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SimpleHQ.Core
{
    /// <summary>
    /// Shareable kit handles. A kit encodes into a short Crockford base32 string: a small
    /// version header, the quota count, rules, the player range, cruiser and suit flags,
    /// decorations, credits, the kit name, the day list (moon, weather, seed), starting
    /// items and a quota schedule, all packed tight and closed by a checksum. Moons and
    /// items travel as stable key IDs that peers map back to names.
    /// </summary>
    internal static class KitCode
    {
        // Version 5 adds the suits flag after the cruiser flag and the shells field on
        // items; version 6 adds one decor block after the suits flag: a has-decor flag, a
        // switch ("decor all" wins over a list), then 4 bits of (count - 1) and 10-bit
        // decoration keys; version 7 is the circuit format. Decorations travel as stable
        // key IDs like moons and items, and the "decor#N" token carries a key no installed
        // decoration has, so codes survive decorations going away; decoration keys mask to
        // the bits the code holds.
        internal const int Version = 7;
        internal const int CircuitVersion = 7;
        internal const int OldestVersion = 4;
        internal const int MoonKeyBits = 10;
        internal const int ItemKeyBits = 14;
        internal const int DecorKeyBits = 10;
        internal const int MaxDecor = 16;
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        internal const int MaxNameLength = 31;
        internal const int MaxDayNameLength = 15;

        internal const int TerminalLine = 1000;

        // Stable 32-bit FNV-1a hash of a name: the same name yields the same key on every
        // machine, so moon and item keys can travel inside a share code instead of a
        // per-machine index. Case-insensitive; characters other than letters and digits
        // are dropped.
        internal static uint NameHash(string s)
        {
            uint h = 2166136261;
            // A null name hashes like an empty one and yields the FNV offset basis unchanged.
            foreach (char c in (s ?? "").ToLowerInvariant())
            {
                if (!char.IsLetterOrDigit(c)) continue;
                h = (h ^ c) * 16777619u;
            }
            return h;
        }

        /// <summary>
        /// Different names can collide after masking: 10 bits gives only 1024 moon keys and 14 bits
        /// gives 16384 item keys.
        /// </summary>
        internal static int MoonKey(string moon) { return (int)(NameHash(moon) & ((1u << MoonKeyBits) - 1)); }
        internal static int ItemKey(string item) { return (int)(NameHash(item) & ((1u << ItemKeyBits) - 1)); }

        // The "decor#N" token carries its key directly, masked to the bits the code holds,
        // so a decoration not installed here still survives a code. Other names key the
        // same stable FNV as moons.
        internal static int DecorKey(string decor)
        {
            int key;
            // "decor#" is 6 characters long, so Substring(6) is the number. A bad number falls
            // through to hashing the whole token.
            if (decor != null && decor.StartsWith("decor#") && int.TryParse(decor.Substring(6), out key))
                return key & ((1 << DecorKeyBits) - 1);
            return (int)(NameHash(decor) & ((1u << DecorKeyBits) - 1));
        }

        // The kit's decoration pieces as encoded: one per key, first wins, at most MaxDecor.
        internal static List<string> DecorPieces(Kit kit)
        {
            // Grouping by key drops later names that collide on the same 10-bit key, so the
            // encoded list never repeats a key. Blank entries are skipped before counting.
            return (kit.decor ?? new string[0])
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .GroupBy(DecorKey)
                .Select(g => g.First())
                .Take(MaxDecor)
                .ToList();
        }

        internal static string Encode(Kit kit)
        {
            if (kit.Circuit) return EncodeCircuit(kit);
            var w = new BitWriter();
            var decor = DecorPieces(kit);
            bool sendDecor = kit.decorAll || decor.Count > 0;
            // A kit without decorations is written as version 5, which has no decor flag, so
            // Decode must not read one there. Only kits that carry decorations pay for the version
            // 6 block.
            int version = sendDecor ? 6 : 5;
            w.Write(version, 4);
            int quotaCount = Math.Max(0, kit.QuotaCount);
            w.Write(quotaCount, 5);
            w.Write(kit.hardcore ? 1 : 0, 1);
            w.Write(kit.deathsEndRun ? 1 : 0, 1);
            // A player bound of 0 falls back to kit.players. The result is clamped to 0 to 15 so
            // it fits 4 bits.
            w.Write(Clamp(kit.minPlayers > 0 ? kit.minPlayers : kit.players, 0, MaxDayNameLength), 4);
            w.Write(Clamp(kit.maxPlayers > 0 ? kit.maxPlayers : kit.players, 0, MaxDayNameLength), 4);
            w.Write(kit.cruiser ? 1 : 0, 1);
            w.Write(kit.suits ? 1 : 0, 1);
            if (version >= 6)
            {
                w.Write(sendDecor ? 1 : 0, 1);
                if (sendDecor)
                {
                    w.Write(kit.decorAll ? 1 : 0, 1);
                    if (!kit.decorAll)
                    {
                        // This field is count - 1 in 4 bits, so 1 to 16 pieces become 0 to 15. It
                        // cannot go negative, because sendDecor with decorAll off means
                        // DecorPieces found at least one piece, and DecorPieces caps the list at
                        // MaxDecor (16).
                        w.Write(decor.Count - 1, 4);
                        foreach (var d in decor) w.Write(DecorKey(d), DecorKeyBits);
                    }
                }
            }
            // Credits are clamped to 0 to 16383, the 14-bit range.
            w.Write(Clamp(kit.credits, 0, (1 << ItemKeyBits) - 1), ItemKeyBits);

            string name = CleanName(kit.name);
            w.Write(name.Length, 5);
            // CleanName keeps only characters 32 to 126, so c - 32 runs from 0 to 94 and fits 7
            // bits. Decode adds the 32 back.
            foreach (char c in name) w.Write(c - 32, 7);

            var days = kit.days ?? new KitDay[0];
            // Only the first 31 days are written, matching the 5-bit count. A kit with no days
            // says 0, so the count always matches the entries below.
            w.Write(Clamp(days.Length, 0, MaxNameLength), 5);
            foreach (var day in days.Take(MaxNameLength))
            {
                w.Write(MoonKey(day.moon), MoonKeyBits);
                w.Write(WeatherCode(day.weather), 4);
                // Seeds are clamped to 0 to 134217727, 27 bits. A negative seed is written as 0.
                w.Write(Clamp(day.seed, 0, (1 << 27) - 1), 27);
            }

            // Items with a count of 0 or less are dropped before counting. At most 15 items fit
            // the 4-bit field.
            var items = (kit.items ?? new KitItem[0]).Where(i => i != null && i.count > 0).Take(MaxDayNameLength).ToArray();
            w.Write(Clamp(items.Length, 0, MaxDayNameLength), 4);
            foreach (var item in items)
            {
                w.Write(ItemKey(item.item), ItemKeyBits);
                // Counts are clamped to 1 to 8 and stored as 0 to 7 in 3 bits. For example, 12
                // shovels arrive as 8.
                w.Write(Clamp(item.count, 1, 8) - 1, 3);
                // A negative shells value is written as 0, meaning unset. Otherwise 0 to 2 is
                // written as 1 to 3.
                w.Write(item.shells >= 0 ? Clamp(item.shells, 0, 2) + 1 : 0, 2);
            }

            var quotas = kit.quotas ?? new int[0];
            // At most 7 quotas are written, each clamped to 0 to 262143 (18 bits).
            w.Write(Clamp(quotas.Length, 0, 7), 3);
            foreach (int q in quotas.Take(7)) w.Write(Clamp(q, 0, (1 << 18) - 1), 18);

            // The checksum covers every bit written so far, header included, and it is added
            // before base32 padding. That is why Decode checks only the first Position - 10 bits
            // and ignores pad bits.
            w.Write(Check(w.Bits), 10);
            return Group(ToBase32(w.Bits));
        }

        // The circuit flavor (format 7): one kit tiling consecutive days, each day naming its
        // own moon, weather, seed, cruiser flag, credits, name and items.
        static string EncodeCircuit(Kit kit)
        {
            var w = new BitWriter();
            w.Write(CircuitVersion, 4);
            int days = kit.CircuitDays;
            // The day count is clamped to 1 to 31, and the loop below writes exactly that many day
            // entries.
            w.Write(Clamp(days, 1, MaxNameLength), 5);
            w.Write(kit.hardcore ? 1 : 0, 1);
            w.Write(kit.deathsEndRun ? 1 : 0, 1);
            w.Write(Clamp(kit.minPlayers > 0 ? kit.minPlayers : kit.players, 0, MaxDayNameLength), 4);
            w.Write(Clamp(kit.maxPlayers > 0 ? kit.maxPlayers : kit.players, 0, MaxDayNameLength), 4);
            w.Write(kit.suits ? 1 : 0, 1);
            WriteDecor(w, kit);
            WriteName(w, CleanName(kit.name, MaxNameLength).TrimEnd(), 5);
            var list = kit.days ?? new KitDay[0];
            for (int i = 0; i < days; i++)
            {
                // Missing or null entries are padded with a default day, so the reader always
                // finds one entry per counted day.
                var d = i < list.Length && list[i] != null ? list[i] : new KitDay();
                w.Write(MoonKey(d.moon), MoonKeyBits);
                w.Write(WeatherCode(d.weather), 4);
                w.Write(Clamp(d.seed, 0, (1 << 27) - 1), 27);
                w.Write(d.cruiser ? 1 : 0, 1);
                // A presence flag lets a day with no credits cost 1 bit instead of 15.
                w.Write(d.credits > 0 ? 1 : 0, 1);
                if (d.credits > 0) w.Write(Clamp(d.credits, 0, (1 << ItemKeyBits) - 1), ItemKeyBits);
                WriteName(w, DayNameInCode(d.name), 4);
                WriteItems(w, d.items);
            }
            w.Write(Check(w.Bits), 10);
            return Group(ToBase32(w.Bits));
        }

        // The decoration block: a present flag, then "decor all", else a run of 10-bit keys
        // (count - 1 in 4 bits).
        static void WriteDecor(BitWriter w, Kit kit)
        {
            var decor = DecorPieces(kit);
            bool send = kit.decorAll || decor.Count > 0;
            w.Write(send ? 1 : 0, 1);
            if (!send) return;
            w.Write(kit.decorAll ? 1 : 0, 1);
            if (kit.decorAll) return;
            w.Write(decor.Count - 1, 4);
            foreach (var d in decor) w.Write(DecorKey(d), DecorKeyBits);
        }

        // The shared name wire shape: length field of the given width, then 7 bits per
        // character (printable ASCII written as c - 32).
        static void WriteName(BitWriter w, string name, int lengthBits)
        {
            w.Write(name.Length, lengthBits);
            foreach (char c in name) w.Write(c - 32, 7);
        }

        // The shared item wire shape: a count field, then per item the shop key, count - 1
        // in 3 bits and shells + 1 in 2 bits (0 means unset). Only items with a count above
        // 0 are written, at most MaxDayNameLength of them.
        static void WriteItems(BitWriter w, KitItem[] list)
        {
            var items = (list ?? new KitItem[0]).Where(i => i != null && i.count > 0).Take(MaxDayNameLength).ToArray();
            w.Write(items.Length, 4);
            foreach (var item in items)
            {
                w.Write(ItemKey(item.item), ItemKeyBits);
                w.Write(Clamp(item.count, 1, 8) - 1, 3);
                w.Write(item.shells >= 0 ? Clamp(item.shells, 0, 2) + 1 : 0, 2);
            }
        }

        // Day names are capped at MaxDayNameLength characters in a code.
        internal static string DayNameInCode(string name)
        {
            return CleanName(name, MaxDayNameLength).TrimEnd();
        }

        internal static Kit Decode(string typed, Func<int, string> moonByKey, Func<int, string> itemByKey, out string problem)
        {
            return Decode(typed, moonByKey, itemByKey, null, out problem);
        }

        internal static Kit Decode(string typed, Func<int, string> moonByKey, Func<int, string> itemByKey,
            Func<int, string> decorByKey, out string problem)
        {
            problem = null;
            try
            {
                string raw = new string((typed ?? "").ToUpperInvariant()
                    .Select(c => c == 'O' ? '0' : c == 'L' || c == 'I' ? '1' : c)
                    .Where(c => Alphabet.IndexOf(c) >= 0)
                    .ToArray());
                // Eight characters carry 40 bits. Shorter input cannot hold a header and checksum.
                if (raw.Length < 8) { problem = "that code is too short."; return null; }

                var bits = new List<bool>();
                foreach (char c in raw)
                {
                    int v = Alphabet.IndexOf(c);
                    for (int i = 4; i >= 0; i--) bits.Add(((v >> i) & 1) != 0);
                }

                var r = new BitReader(bits);
                int version = r.Read(4);
                // 5 adds suits and shells, 6 adds the decor block, 7 is the circuit format.
                if (version < OldestVersion || version > CircuitVersion)
                {
                    problem = version > CircuitVersion
                        ? $"that code is version {version}; this SimpleHQ reads up to version {CircuitVersion}. Update SimpleHQ."
                        : $"that code is version {version}; this SimpleHQ reads versions {OldestVersion} to {CircuitVersion}.";
                    return null;
                }

                if (version == CircuitVersion)
                {
                    var circuit = DecodeCircuit(r, moonByKey, itemByKey, decorByKey, out problem);
                    if (circuit == null) return null;
                    int circuitCheck = r.Read(10);
                    // The checksum is taken over the bits before the 10 checksum bits themselves.
                    // Bits after the checksum are base32 padding and play no part.
                    if (circuitCheck != Check(bits.Take(r.Position - 10).ToList()))
                    {
                        problem = "that code didn't check out; a character is wrong.";
                        return null;
                    }
                    return circuit;
                }

                var kit = new Kit();
                int quotaCount = r.Read(5);
                // A count of zero gives format "1o". Otherwise the count n gives "nq".
                kit.format = quotaCount == 0 ? "1o" : $"{quotaCount}q";
                kit.hardcore = r.Read(1) != 0;
                kit.deathsEndRun = r.Read(1) != 0;
                kit.minPlayers = r.Read(4);
                kit.maxPlayers = r.Read(4);
                kit.cruiser = r.Read(1) != 0;
                // The && short-circuits, so a version 4 code consumes no suits bit. The reader
                // stays aligned only while this order matches Encode.
                kit.suits = version >= 5 && r.Read(1) != 0;
                if (version >= 6 && r.Read(1) != 0)
                {
                    if (r.Read(1) != 0) kit.decorAll = true;
                    else
                    {
                        int count = r.Read(4) + 1;
                        var pieces = new List<string>();
                        for (int i = 0; i < count; i++)
                        {
                            int key = r.Read(DecorKeyBits);
                            // Keys not known locally stay as "decor#N" so a re-encode writes the
                            // same key.
                            pieces.Add((decorByKey != null ? decorByKey(key) : null) ?? $"decor#{key}");
                        }
                        kit.decor = pieces.ToArray();
                    }
                }
                kit.credits = r.Read(ItemKeyBits);

                int nameLen = r.Read(5);
                var nb = new StringBuilder();
                for (int i = 0; i < nameLen; i++) nb.Append((char)(r.Read(7) + 32));
                // An empty name reads back as "Tournament".
                kit.name = nb.Length > 0 ? nb.ToString().Trim() : "Tournament";

                int dayCount = r.Read(5);
                var days = new List<KitDay>();
                for (int i = 0; i < dayCount; i++)
                {
                    int mk = r.Read(MoonKeyBits);
                    int wCode = r.Read(4);
                    int seed = r.Read(27);
                    string moon = moonByKey(mk);
                    // The moon is resolved after all three day fields are read. A failure returns
                    // at once with the day number in the message.
                    if (moon == null) { problem = $"day {i + 1}'s moon isn't in this game."; return null; }
                    days.Add(new KitDay { moon = moon, seed = seed, weather = WeatherName(wCode) });
                }
                kit.days = days.ToArray();

                int itemLen = r.Read(4);
                var items = new List<KitItem>();
                for (int i = 0; i < itemLen; i++)
                {
                    int ik = r.Read(ItemKeyBits);
                    int count = r.Read(3) + 1;
                    // Version 4 items have no shells field. Reading 0 here yields shells = -1, the
                    // unset value.
                    int shells = version >= 5 ? r.Read(2) : 0;
                    string item = itemByKey(ik);
                    if (item == null) { problem = "one of this kit's items isn't in this game."; return null; }
                    // On the wire, shells 0 means unset and becomes -1, and 1 to 3 become 0 to 2.
                    // This reverses the + 1 in Encode.
                    items.Add(new KitItem { item = item, count = count, shells = shells == 0 ? -1 : shells - 1 });
                }
                kit.items = items.ToArray();

                int qLen = r.Read(3);
                var quotas = new List<int>();
                for (int i = 0; i < qLen; i++) quotas.Add(r.Read(18));
                kit.quotas = quotas.ToArray();

                int check = r.Read(10);
                if (check != Check(bits.Take(r.Position - 10).ToList()))
                {
                    problem = "that code didn't check out; a character is wrong.";
                    return null;
                }
                return kit;
            }
            catch (Exception)
            {
                problem = "that code is too short or malformed.";
                return null;
            }
        }

        static Kit DecodeCircuit(BitReader r, Func<int, string> moonByKey, Func<int, string> itemByKey,
            Func<int, string> decorByKey, out string problem)
        {
            problem = null;
            var kit = new Kit();
            int days = r.Read(5);
            kit.format = $"{days}c";
            kit.hardcore = r.Read(1) != 0;
            kit.deathsEndRun = r.Read(1) != 0;
            kit.minPlayers = r.Read(4);
            kit.maxPlayers = r.Read(4);
            kit.suits = r.Read(1) != 0;
            if (r.Read(1) != 0)
            {
                if (r.Read(1) != 0) kit.decorAll = true;
                else
                {
                    int count = r.Read(4) + 1;
                    var pieces = new List<string>();
                    for (int i = 0; i < count; i++)
                    {
                        int key = r.Read(DecorKeyBits);
                        pieces.Add((decorByKey != null ? decorByKey(key) : null) ?? $"decor#{key}");
                    }
                    kit.decor = pieces.ToArray();
                }
            }
            var name = ReadName(r, 5);
            kit.name = name.Length > 0 ? name : "Tournament";
            // Circuit kits carry items per day, so the kit-level item and quota lists are left
            // empty.
            kit.items = new KitItem[0];

            var list = new List<KitDay>();
            for (int i = 0; i < days; i++)
            {
                int moonKey = r.Read(MoonKeyBits), weatherCode = r.Read(4), seed = r.Read(27);
                var day = new KitDay { seed = seed, weather = WeatherName(weatherCode) };
                day.cruiser = r.Read(1) != 0;
                day.credits = r.Read(1) != 0 ? r.Read(ItemKeyBits) : 0;
                day.name = ReadName(r, 4);
                int itemLen = r.Read(4);
                var items = new List<KitItem>();
                for (int j = 0; j < itemLen; j++)
                {
                    int ik = r.Read(ItemKeyBits);
                    int count = r.Read(3) + 1;
                    int shells = r.Read(2);
                    string item = itemByKey(ik);
                    if (item == null) { problem = $"one of day {i + 1}'s items isn't in this game."; return null; }
                    items.Add(new KitItem { item = item, count = count, shells = shells == 0 ? -1 : shells - 1 });
                }
                day.items = items.ToArray();
                // Here the moon is looked up after the day's items, so an unknown item is reported
                // ahead of an unknown moon.
                day.moon = moonByKey(moonKey);
                if (day.moon == null) { problem = $"day {i + 1}'s moon isn't in this game."; return null; }
                list.Add(day);
            }
            kit.days = list.ToArray();
            kit.quotas = new int[0];
            return kit;
        }

        static string ReadName(BitReader r, int lengthBits)
        {
            int count = r.Read(lengthBits);
            var nb = new StringBuilder();
            for (int i = 0; i < count; i++) nb.Append((char)(r.Read(7) + 32));
            return nb.ToString().Trim();
        }

        // "none"/"dustclouds" map to the fixed list; "clear"/"mild" fold to none; anything else
        // (random, blank) is 0, which the host treats as "pick freely".
        internal static int WeatherCode(string weather)
        {
            string w = new string((weather ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (w == "" || w == "random" || w == "any") return 0;
            var names = new[] { "none", "dustclouds", "rainy", "stormy", "foggy", "flooded", "eclipsed" };
            // "clear" and "mild" fold to "none". Unknown names give 0 like "random".
            int i = Array.IndexOf(names, w == "clear" || w == "mild" ? "none" : w);
            // Codes run none=1 to eclipsed=7, which leaves 4-bit room up to 15.
            return i >= 0 ? i + 1 : 0;
        }

        internal static string WeatherName(int code)
        {
            var names = new[] { "", "none", "dustclouds", "rainy", "stormy", "foggy", "flooded", "eclipsed" };
            // Code 0 and any code above 7 read back as an empty weather.
            return code > 0 && code < names.Length ? names[code] : "";
        }

        static string CleanName(string name)
        {
            return CleanName(name, MaxNameLength);
        }

        static string CleanName(string name, int max)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim())
            {
                // The cap applies to characters kept after trimming, so dropped non-ASCII
                // characters do not use up the limit.
                if (sb.Length >= max) break;
                if (c >= 32 && c <= 126) sb.Append(c);
            }
            return sb.ToString();
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

        // 10-bit FNV-1a checksum over the bit stream.
        static int Check(List<bool> bits)
        {
            uint h = 2166136261;
            foreach (bool b in bits) h = (h ^ (b ? 1u : 0u)) * 16777619;
            // Only the low 10 bits are kept, 0 to 1023, to match the 10-bit field.
            return (int)(h & 1023);
        }

        static string ToBase32(List<bool> bits)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < bits.Count; i += 5)
            {
                int v = 0;
                // The last character is zero-padded on the right. For example, 53 bits give 11
                // characters with 2 pad bits.
                for (int j = 0; j < 5; j++) v = (v << 1) | (i + j < bits.Count && bits[i + j] ? 1 : 0);
                sb.Append(Alphabet[v]);
            }
            return sb.ToString();
        }

        static string Group(string code)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < code.Length; i++)
            {
                // A dash goes after every fifth character, for example "ABCDE-FGHIJ-K". Decode
                // strips the dashes again.
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(code[i]);
            }
            return sb.ToString();
        }

        sealed class BitWriter
        {
            internal readonly List<bool> Bits = new List<bool>();
            internal void Write(int value, int width)
            {
                // Bits go most significant first. Bits of value above width are silently lost,
                // which is why callers clamp first.
                for (int i = width - 1; i >= 0; i--) Bits.Add((value >> i & 1) != 0);
            }
        }

        sealed class BitReader
        {
            readonly List<bool> _bits;
            internal int Position;
            internal BitReader(List<bool> bits) { _bits = bits; }
            internal int Read(int width)
            {
                int value = 0;
                for (int i = 0; i < width; i++)
                {
                    if (Position >= _bits.Count) throw new InvalidOperationException("code ended early");
                    // Bits are read most significant first, matching BitWriter.Write.
                    value = (value << 1) | (_bits[Position++] ? 1 : 0);
                }
                return value;
            }
        }
    }
}

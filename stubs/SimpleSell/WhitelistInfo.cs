// Stand-in for the peer plugin SimpleSell (see README): only its whitelist, a set of Steam ids
// that the host's part can add to.
using System.Collections.Generic;

namespace SimpleSell
{
    public static class WhitelistInfo
    {
        public static readonly HashSet<ulong> Ids = new HashSet<ulong>();

        public static bool IsWhitelisted(ulong steamId) => Ids.Contains(steamId);
    }
}

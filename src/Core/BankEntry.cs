using Unity.Netcode;
using UnityEngine;

namespace SimpleHQ.Core
{
    // One stored item in the shared crew bank.
    internal sealed class BankEntry
    {
        internal string Name;                  // item display name
        internal int Value;                    // scrap value when deposited
        /// <summary>
        /// -1 stands for no id.
        /// </summary>
        internal int ItemId = -1;
        // One small per-item integer, meaning whatever the depositing mod decides.
        internal int Data;
    }
}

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
        // The item's own save data (GetItemDataToSave), loaded back when it spawns; FreshItem loads none.
        internal int Data;
    }
}

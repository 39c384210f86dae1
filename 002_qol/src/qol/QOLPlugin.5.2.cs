using HarmonyLib;
using Mirage;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace qol
{
    public partial class QOLPlugin
    {
        // Helper class to store aggregated counts
        public class RelationshipCount
        {
            public string Item2 { get; set; } // Item2 (e.g., ordinanceType in RadarKill)
            public string Type2 { get; set; } // Item2 type (e.g., "FAB-250")
            public int Count { get; set; }   // Count of the relationship
        }

        // Our class for item relationships
        public class ItemRelationship
        {
            public string Item1 { get; set; } // e.g., Aircraft name
            public string Type1 { get; set; } // e.g., "Aircraft"
            public List<RelationshipCount> Relationships { get; set; } = new List<RelationshipCount>();
        }

        // Periodically removes counts that have not changed since the last cleanup
        public class KillFeedCleanup
        {
            // Waiting for seconds to prevent local object allocation
            private static readonly WaitForSeconds _waitFifteenSeconds = new WaitForSeconds(15f);

            // Store previous counts for comparison
            private static Dictionary<(string Item1, string Type1, string Item2Name, string Type2), int> _previousCounts =
        new Dictionary<(string Item1, string Type1, string Item2Name, string Type2), int>();

            /// <summary>
            /// Loops forever, one pass every 15 seconds. It stops only when whatever runs the
            /// coroutine stops it.
            /// </summary>
            public static IEnumerator CleanupStaleCountsCoroutine()
            {
                while (true)
                {
                    yield return _waitFifteenSeconds;
                    CleanupStaleCounts();
                }
            }

            /// <summary>
            /// Compares each count with the one snapshotted on the previous pass. On the first pass
            /// the snapshot is empty, so nothing is removed.
            /// </summary>
            private static void CleanupStaleCounts()
            {
                // Create a dictionary to track current counts
                var currentCounts = new Dictionary<(string Item1, string Type1, string Item2Name, string Type2), int>();

                // Populate current counts from message history
                foreach (var itemRel in KillFeedLogger._messageHistory)
                {
                    foreach (var rel in itemRel.Relationships)
                    {
                        // Zero counts never enter the snapshot, so they can never be judged stale.
                        // If the same key appears twice, the last non-zero count wins.
                        if (rel.Count > 0) // Prioritize non-zero counts
                        {
                            var key = (itemRel.Item1, itemRel.Type1, rel.Item2, rel.Type2);
                            currentCounts[key] = rel.Count; // Always update with non-zero value
                        }
                        // Ignore zero counts entirely
                    }
                }

                // Remove counts that have not changed since the last cleanup
                foreach (var itemRel in KillFeedLogger._messageHistory)
                {
                    // Walks backwards so RemoveAt does not shift entries not yet visited.
                    for (int i = itemRel.Relationships.Count - 1; i >= 0; i--)
                    {
                        var rel = itemRel.Relationships[i];
                        var key = (itemRel.Item1, itemRel.Type1, rel.Item2, rel.Type2);

                        // Stale means unchanged for one full interval: a count of 3 that is still
                        // 3 fifteen seconds later is removed, while 3 becoming 4 survives.
                        // Afterwards the snapshot is replaced, and ItemRelationships left empty
                        // are dropped.
                        if (_previousCounts.TryGetValue(key, out int prevCount) && rel.Count == prevCount)
                        {
                            // Stale count confirmed, remove it
                            rel.Count = 0;
                            itemRel.Relationships.RemoveAt(i);
                            currentCounts.Remove(key);
                        }
                    }
                }

                // Update the previousCounts for the next cleanup cycle
                _previousCounts = currentCounts;

                // Remove empty ItemRelationship objects
                KillFeedLogger._messageHistory.RemoveAll(itemRel => itemRel.Relationships.Count == 0);
            }
        }
    }
}

/*
 * Decides whether a spawn list actively holds the enemy named by CanonicalEnemyName. An entry
 * counts when its rarity is above zero and it matches, either because its reference is the very
 * object passed as the enemy type or because its trimmed name equals the canonical name, ignoring
 * case. HasActiveType05 runs that test over a list of EnemyEntry values. ResolveEffectiveWeight
 * keeps a weight only when it is positive and the entry is present.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Compat
{
    internal static class Type05SpawnListPolicy
    {
        internal sealed class EnemyEntry
        {
            internal EnemyEntry(string enemyName, int rarity, object enemyReference = null)
            {
                EnemyName = enemyName;
                Rarity = rarity;
                EnemyReference = enemyReference;
            }

            internal string EnemyName { get; }

            internal int Rarity { get; }

            internal object EnemyReference { get; }
        }

        internal const string CanonicalEnemyName = "Type-05";

        internal static bool MatchesType05(
            string enemyName,
            object enemyReference = null,
            object type05EnemyType = null)
        {
            // Both operands are typed object, so == compares references and needs the same
            // instance. Both sides must also be non-null, so two missing references never count as
            // a match.
            if (type05EnemyType != null && enemyReference != null &&
                enemyReference == type05EnemyType)
            {
                return true;
            }

            // When the references do not match, the name decides: " type-05 " matches after
            // trimming and case folding, while null or blank names never match.
            return !string.IsNullOrWhiteSpace(enemyName) &&
                string.Equals(enemyName.Trim(), CanonicalEnemyName, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsActiveEntry(
            string enemyName,
            int rarity,
            object enemyReference = null,
            object type05EnemyType = null)
        {
            return rarity > 0 && MatchesType05(enemyName, enemyReference, type05EnemyType);
        }

        internal static bool HasActiveType05(
            IReadOnlyList<EnemyEntry> entries,
            object type05EnemyType = null)
        {
            // A null list holds no active entry, and null entries inside a list are skipped.
            if (entries == null)
            {
                return false;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                EnemyEntry entry = entries[i];
                if (entry != null &&
                    IsActiveEntry(entry.EnemyName, entry.Rarity, entry.EnemyReference, type05EnemyType))
                {
                    return true;
                }
            }

            return false;
        }

        internal static int ResolveEffectiveWeight(int dawnWeight, bool isPresentWithPositiveRarity)
        {
            // Example: weight 7 with a present entry gives 7, while weight 7 absent or weight -2
            // present both give 0.
            return dawnWeight > 0 && isPresentWithPositiveRarity ? dawnWeight : 0;
        }
    }
}

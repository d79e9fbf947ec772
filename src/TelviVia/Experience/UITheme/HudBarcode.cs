/*
 * Chooses a bar pattern from 0 to 7 for a node by taking the CRC-32 of its upper-cased name modulo
 * eight. It also gives the overlays an alternate index that is never the node's own. The checksum
 * runs over UTF-8 bytes fed one code point at a time, with unpaired surrogates replaced by U+FFFD,
 * so the same name always maps to the same pattern.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    // Picks one of eight bar patterns per node from a hash of its name, so each node's
    // pattern depends only on its own name.
    internal static class HudBarcode
    {
        internal const int Patterns = 8;

        static readonly uint[] Table = BuildTable();

        // The reflected CRC-32 checksum -- zlib, PNG, Ethernet -- over the UTF-8 of the
        // upper-cased text.
        internal static uint Crc32Upper(string s)
        {
            // The register starts at all ones and is inverted at the end, as CRC-32 specifies; a
            // null input feeds no bytes and returns 0.
            var crc = 0xFFFFFFFFu;
            for (int i = 0; s != null && i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    crc = FeedCodePoint(crc, char.ConvertToUtf32(c, s[++i]));
                    continue;
                }
                crc = char.IsSurrogate(c)
                    ? FeedCodePoint(crc, 0xFFFD)
                    : FeedCodePoint(crc, char.ToUpperInvariant(c));
            }
            return ~crc;
        }

        /// <summary>
        /// Upper-casing first makes "Door" and "DOOR" pick the same pattern.
        /// </summary>
        internal static int IndexFor(string name) => (int)(Crc32Upper(name) % Patterns);

        // The bars on screen right now may not be this node's own pattern — the overlays
        // swap them through the table, deliberately. Seven offsets rather than eight, so no
        // step re-lands on this node's own.
        internal static int SwapIndex(int own, int step, int seed)
        {
            // Adds an offset from 1 to 7 and wraps; for example, own 6 with a hash remainder of 2
            // gives (6+1+2)%8 = 1, and the result is never 6.
            return (own + 1 + (int)(HudScramble.Hash(seed, 0, step) % 7u)) % Patterns;
        }

        // Feeds one code point as its UTF-8 bytes.
        static uint FeedCodePoint(uint crc, int cp)
        {
            if (cp < 0x80) return Feed(crc, cp);
            if (cp < 0x800) return Feed(Feed(crc, 0xC0 | (cp >> 6)), 0x80 | (cp & 0x3F));
            if (cp < 0x10000) return Feed(Feed(Feed(crc, 0xE0 | (cp >> 12)), 0x80 | ((cp >> 6) & 0x3F)), 0x80 | (cp & 0x3F));
            return Feed(Feed(Feed(Feed(crc, 0xF0 | (cp >> 18)), 0x80 | ((cp >> 12) & 0x3F)), 0x80 | ((cp >> 6) & 0x3F)), 0x80 | (cp & 0x3F));
        }

        static uint Feed(uint crc, int value)
        {
            // The table-driven step: the register's low byte XOR the input byte picks the entry,
            // and the register shifts right by eight.
            return Table[((int)crc ^ value) & 0xFF] ^ (crc >> 8);
        }

        // The standard reflected CRC-32 lookup table.
        static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int bit = 0; bit < 8; bit++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[(int)i] = c;
            }
            return table;
        }
    }
}

/*
 * Holds Banks and Names as jagged string arrays, both empty by default.
 */
using System;

namespace StreamBoss.Views.Jingles
{
    internal sealed class PersistData
    {
        public string[][] Banks { get; set; } = Array.Empty<string[]>();
        public string[][] Names { get; set; } = Array.Empty<string[]>();
    }
}

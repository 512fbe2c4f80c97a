/*
 * Holds one cart-wall button's label, optional audio file path, display name and colour as a hex
 * string.
 */
using System.Text.Json;
using Serilog;

namespace StreamBoss.Services
{
    public sealed class CartWallSlot
    {
        public string Label { get; init; } = "";
        public string? FilePath { get; set; }
        public string DisplayName { get; set; } = "";
        public string ColorHex { get; set; } = "#7C3AED";
    }
}

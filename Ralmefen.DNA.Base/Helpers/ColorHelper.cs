using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralmefen.DNA.Base.Helpers
{
    /// <summary>
    /// Helper class for Color
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// All available colors
        /// </summary>
        public static readonly string[] ColorList = new string[]
        {
            "#e53935", // red
            "#d32f2f",
            "#c62828",
            "#b71c1c",
            "#D81B60", // pink
            "#C2185B",
            "#AD1457",
            "#880E4F",
            "#8E24AA", // purple
            "#7B1FA2",
            "#6A1B9A",
            "#4A148C",
            "#5E35B1", // deep purple
            "#512DA8",
            "#4527A0",
            "#311B92",
            "#3949AB", // indigo
            "#303F9F",
            "#283593",
            "#1A237E",
            "#00897B", // teal
            "#00796B",
            "#00695C",
            "#004D40",
            "#43A047", // green
            "#388E3C",
            "#2E7D32",
            "#1B5E20",
            "#1E88E5", // blue
            "#1976D2",
            "#1565C0",
            "#0D47A1",
            "#039BE5", // light blue
            "#0288D1",
            "#0277BD",
            "#01579B",
            "#00ACC1", // cyan
            "#0097A7",
            "#00838F",
            "#006064",
            "#7CB342", //light green
            "#689F38",
            "#558B2F",
            "#33691E",
            "#C0CA33", // lime
            "#AFB42B",
            "#9E9D24",
            "#827717",
            "#FDD835", // Yello
            "#FBC02D",
            "#F9A825",
            "#F57F17",
            "#FFB300",
            "#FFA000",
            "#FF8F00",
            "#FF6F00",
            "#FB8C00",
            "#F57C00",
            "#EF6C00",
            "#E65100",
            "#F4511E",
            "#E64A19",
            "#D84315",
            "#BF360C"
        };

        /// <summary>
        /// Get a random color from the color list
        /// </summary>
        /// <returns></returns>
        public static string GetRandomColors()
        {
            // Seeding from the tick count mod 100000 means two calls in the same tick, or ticks
            // 100000 apart, produce the same color.
            var rnd = new Random((int)(DateTime.Now.Ticks % 100000));
            // The upper bound is exclusive, so only indices 0 to 25 can come back, out of the 64
            // colors in the list.
            var colorIndex = rnd.Next(0, 26);

            return ColorList[colorIndex];
        }

        /// <summary>
        /// Check if given string is a valid hex color
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static bool IsValidColor(string color)
        {
            if (string.IsNullOrEmpty(color))
            {
                return false;
            }
            // Accepts only "#" followed by 3 or 6 hex digits. For example, "#abc" and "#AABBCC"
            // match, while "#abcd" and "abc" do not.
            Regex isValidColor = new Regex("^#(?:[0-9a-fA-F]{3}){1,2}$");
            return isValidColor.IsMatch(color);
        }
    }
}

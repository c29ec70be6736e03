/*
 * Holds a fixed table of drawable glyphs, each pairing a text string with its advance, a bounding
 * box and one of three shared font records, plus lists of those strings sorted into named groups.
 * Font and Glyph records are read-only once built. Each Glyph entry holds a reference to a Font
 * instance declared above it, so many glyphs share one font record. Find turns a string into its
 * Glyph through a dictionary it builds from the Glyphs array on first use and reuses afterward.
 * GroupNames and Groups run in parallel by index, and PatternGlyphs is a separate short list of
 * strings from the same table.
 */
using System.Collections.Generic;

namespace SignLink.Pictures
{
    /// <summary>
    /// Holds no instance state. Apart from the private lookup cache, its fields are constants or
    /// readonly tables set up by field initializers.
    /// </summary>
    internal static class GlyphData
    {
        /// <summary>
        /// Ascent, Descent and Bold are per-font values passed to every glyph of that font. Descent is negative for
        /// all three fonts shown, and Norsebold's Bold value is zero.
        /// </summary>
        public static readonly Font Jp = new Font("jp", 1.16, -0.288, 0.0203);
        /// <summary>
        /// Norsebold carries the Latin letters, digits, punctuation, accented letters and runes in
        /// the table below. Every one of its rows has an advance under 1.0, the widest being 0.579
        /// for the percent sign.
        /// </summary>
        public static readonly Font Norsebold = new Font("norsebold", 0.92, -0.18, 0.0);
        /// <summary>
        /// Emoji carries the pictographs and several symbols. Its rows use an advance of 1.2695,
        /// wider than the 1.0 that every Jp row uses.
        /// </summary>
        public static readonly Font Emoji = new Font("emoji", 0.927734375, -0.244140625, 0.0135);

        /// <summary>
        /// Same string as the Black Square row in Glyphs, so Find(Block) returns that row, with a
        /// box from x 0.1 to 0.9 inside a 1.0 advance. The string also appears in the Shapes group
        /// and in PatternGlyphs.
        /// </summary>
        public const string Block = "■";

        /// <summary>
        /// Must stay below the three Font fields. C# runs static field initializers in textual
        /// order, so moving this array above them would build every Glyph with a null Font. Each
        /// row passes the string, advance, X0, Y0, X1, Y1, font and display name, in that order. X0
        /// and Y0 may be negative, so a box can reach past zero. For example, ᚾ starts at x -0.018,
        /// and most Emoji rows go down to y -0.1562.
        /// </summary>
        public static readonly Glyph[] Glyphs = {
            new Glyph("←", 1.0, 0.035, 0.152, 0.96, 0.608, Jp, "Leftwards Arrow"),
            new Glyph("↑", 1.0, 0.272, -0.08, 0.728, 0.845, Jp, "Upwards Arrow"),
            new Glyph("→", 1.0, 0.04, 0.152, 0.965, 0.608, Jp, "Rightwards Arrow"),
            new Glyph("↓", 1.0, 0.272, -0.085, 0.728, 0.84, Jp, "Downwards Arrow"),
            new Glyph("↔", 1.0, 0.035, 0.144, 0.965, 0.6, Jp, "Left Right Arrow"),
            new Glyph("↕", 1.0, 0.272, -0.085, 0.728, 0.845, Jp, "Up Down Arrow"),
            new Glyph("⇦", 1.0, 0.035, 0.039, 0.95, 0.721, Jp, "Leftwards White Arrow"),
            new Glyph("⇧", 1.0, 0.159, -0.07, 0.841, 0.845, Jp, "Upwards White Arrow"),
            new Glyph("⇨", 1.0, 0.05, 0.039, 0.965, 0.721, Jp, "Rightwards White Arrow"),
            new Glyph("⇩", 1.0, 0.159, -0.085, 0.841, 0.83, Jp, "Downwards White Arrow"),
            new Glyph("⬅", 1.0, 0.035, 0.039, 0.95, 0.721, Jp, "Leftwards Black Arrow"),
            new Glyph("⬆", 1.0, 0.159, -0.07, 0.841, 0.845, Jp, "Upwards Black Arrow"),
            new Glyph("⬇", 1.0, 0.159, -0.085, 0.841, 0.83, Jp, "Downwards Black Arrow"),
            new Glyph("●", 1.0, 0.05, -0.07, 0.95, 0.83, Jp, "Black Circle"),
            new Glyph("○", 1.0, 0.05, -0.07, 0.95, 0.83, Jp, "White Circle"),
            new Glyph("■", 1.0, 0.1, -0.02, 0.9, 0.78, Jp, "Black Square"),
            new Glyph("□", 1.0, 0.1, -0.02, 0.9, 0.78, Jp, "White Square"),
            new Glyph("▲", 1.0, 0.03, 0.012, 0.97, 0.826, Jp, "Black Up-Pointing Triangle"),
            new Glyph("△", 1.0, 0.03, 0.012, 0.97, 0.826, Jp, "White Up-Pointing Triangle"),
            new Glyph("▼", 1.0, 0.03, -0.066, 0.97, 0.748, Jp, "Black Down-Pointing Triangle"),
            new Glyph("▽", 1.0, 0.03, -0.066, 0.97, 0.748, Jp, "White Down-Pointing Triangle"),
            new Glyph("◆", 1.0, 0.012, -0.108, 0.988, 0.868, Jp, "Black Diamond"),
            new Glyph("◇", 1.0, 0.012, -0.108, 0.988, 0.868, Jp, "White Diamond"),
            new Glyph("★", 1.0, 0.038, -0.062, 0.962, 0.821, Jp, "Black Star"),
            new Glyph("☆", 1.0, 0.038, -0.064, 0.962, 0.821, Jp, "White Star"),
            new Glyph("✚", 1.0, 0.08, -0.04, 0.92, 0.8, Jp, "Heavy Greek Cross"),
            new Glyph("✖", 1.2695, 0.1797, -0.1172, 1.0898, 0.8008, Emoji, "Heavy Multiplication X"),
            new Glyph("◉", 1.0, 0.05, -0.07, 0.95, 0.83, Jp, "Fisheye"),
            new Glyph("◎", 1.0, 0.05, -0.07, 0.95, 0.83, Jp, "Bullseye"),
            new Glyph("◐", 1.0, 0.06, -0.06, 0.94, 0.82, Jp, "Circle With Left Half Black"),
            new Glyph("◑", 1.0, 0.06, -0.06, 0.94, 0.82, Jp, "Circle With Right Half Black"),
            new Glyph("═", 1.0, 0.0, 0.32, 1.0, 0.44, Jp, "Box Drawings Double Horizontal"),
            new Glyph("║", 1.0, 0.44, -0.12, 0.56, 0.88, Jp, "Box Drawings Double Vertical"),
            new Glyph("╔", 1.0, 0.44, -0.12, 1.0, 0.44, Jp, "Box Drawings Double Down And Right"),
            new Glyph("╗", 1.0, 0.0, -0.12, 0.56, 0.44, Jp, "Box Drawings Double Down And Left"),
            new Glyph("╚", 1.0, 0.44, 0.32, 1.0, 0.88, Jp, "Box Drawings Double Up And Right"),
            new Glyph("╝", 1.0, 0.0, 0.32, 0.56, 0.88, Jp, "Box Drawings Double Up And Left"),
            new Glyph("╠", 1.0, 0.44, -0.12, 1.0, 0.88, Jp, "Box Drawings Double Vertical And Right"),
            new Glyph("╣", 1.0, 0.0, -0.12, 0.56, 0.88, Jp, "Box Drawings Double Vertical And Left"),
            new Glyph("╦", 1.0, 0.0, -0.12, 1.0, 0.44, Jp, "Box Drawings Double Down And Horizontal"),
            new Glyph("╩", 1.0, 0.0, 0.32, 1.0, 0.88, Jp, "Box Drawings Double Up And Horizontal"),
            new Glyph("╬", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Box Drawings Double Vertical And Horizontal"),
            new Glyph("─", 1.0, 0.0, 0.36, 1.0, 0.4, Jp, "Box Drawings Light Horizontal"),
            new Glyph("│", 1.0, 0.48, -0.12, 0.52, 0.88, Jp, "Box Drawings Light Vertical"),
            new Glyph("┌", 1.0, 0.48, -0.12, 1.0, 0.4, Jp, "Box Drawings Light Down And Right"),
            new Glyph("┐", 1.0, 0.0, -0.12, 0.52, 0.4, Jp, "Box Drawings Light Down And Left"),
            new Glyph("└", 1.0, 0.48, 0.36, 1.0, 0.88, Jp, "Box Drawings Light Up And Right"),
            new Glyph("┘", 1.0, 0.0, 0.36, 0.52, 0.88, Jp, "Box Drawings Light Up And Left"),
            new Glyph("├", 1.0, 0.48, -0.12, 1.0, 0.88, Jp, "Box Drawings Light Vertical And Right"),
            new Glyph("┤", 1.0, 0.0, -0.12, 0.52, 0.88, Jp, "Box Drawings Light Vertical And Left"),
            new Glyph("┬", 1.0, 0.0, -0.12, 1.0, 0.4, Jp, "Box Drawings Light Down And Horizontal"),
            new Glyph("┴", 1.0, 0.0, 0.36, 1.0, 0.88, Jp, "Box Drawings Light Up And Horizontal"),
            new Glyph("┼", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Box Drawings Light Vertical And Horizontal"),
            new Glyph("▀", 1.0, 0.0, 0.38, 1.0, 0.88, Jp, "Upper Half Block"),
            new Glyph("▄", 1.0, 0.0, -0.12, 1.0, 0.38, Jp, "Lower Half Block"),
            new Glyph("▌", 1.0, 0.0, -0.12, 0.5, 0.88, Jp, "Left Half Block"),
            new Glyph("▐", 1.0, 0.5, -0.12, 1.0, 0.88, Jp, "Right Half Block"),
            new Glyph("█", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Full Block"),
            new Glyph("▓", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Dark Shade"),
            new Glyph("▒", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Medium Shade"),
            new Glyph("░", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Light Shade"),
            new Glyph("▚", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Quadrant Upper Left And Lower Right"),
            new Glyph("▞", 1.0, 0.0, -0.12, 1.0, 0.88, Jp, "Quadrant Upper Right And Lower Left"),
            new Glyph("ᚠ", 0.481, 0.056, -0.005, 0.471, 0.736, Norsebold, "Runic Letter Fehu Feoh Fe F"),
            new Glyph("ᚢ", 0.429, 0.053, -0.005, 0.398, 0.736, Norsebold, "Runic Letter Uruz Ur U"),
            new Glyph("ᚦ", 0.359, 0.046, -0.005, 0.358, 0.735, Norsebold, "Runic Letter Thurisaz Thurs Thorn"),
            new Glyph("ᚨ", 0.366, 0.06, -0.004, 0.35, 0.747, Norsebold, "Runic Letter Ansuz A"),
            new Glyph("ᚱ", 0.409, 0.062, -0.008, 0.404, 0.751, Norsebold, "Runic Letter Raido Rad Reid R"),
            new Glyph("ᚲ", 0.259, 0.0, 0.149, 0.248, 0.554, Norsebold, "Runic Letter Kauna"),
            new Glyph("ᚷ", 0.415, 0.019, -0.012, 0.402, 0.745, Norsebold, "Runic Letter Gebo Gyfu G"),
            new Glyph("ᚹ", 0.374, 0.061, -0.003, 0.364, 0.75, Norsebold, "Runic Letter Wunjo Wynn W"),
            new Glyph("ᚺ", 0.469, 0.06, -0.003, 0.41, 0.741, Norsebold, "Runic Letter Haglaz H"),
            new Glyph("ᚾ", 0.317, -0.018, -0.004, 0.335, 0.739, Norsebold, "Runic Letter Naudiz Nyd Naud N"),
            new Glyph("ᛁ", 0.244, 0.064, -0.002, 0.18, 0.736, Norsebold, "Runic Letter Isaz Is Iss I"),
            new Glyph("ᛃ", 0.421, -0.008, 0.08, 0.424, 0.613, Norsebold, "Runic Letter Jeran J"),
            new Glyph("ᛇ", 0.342, -0.016, -0.018, 0.351, 0.747, Norsebold, "Runic Letter Iwaz Eoh"),
            new Glyph("ᛈ", 0.351, 0.058, -0.012, 0.362, 0.744, Norsebold, "Runic Letter Pertho Peorth P"),
            new Glyph("ᛉ", 0.408, -0.015, -0.002, 0.425, 0.741, Norsebold, "Runic Letter Algiz Eolhx"),
            new Glyph("ᛊ", 0.32, 0.022, -0.014, 0.314, 0.748, Norsebold, "Runic Letter Sowilo S"),
            new Glyph("ᛏ", 0.374, -0.003, -0.004, 0.372, 0.74, Norsebold, "Runic Letter Tiwaz Tir Tyr T"),
            new Glyph("ᛒ", 0.392, 0.063, -0.014, 0.375, 0.746, Norsebold, "Runic Letter Berkanan Beorc Bjarkan B"),
            new Glyph("ᛖ", 0.493, 0.06, -0.002, 0.436, 0.743, Norsebold, "Runic Letter Ehwaz Eh E"),
            new Glyph("ᛗ", 0.492, 0.06, -0.002, 0.436, 0.742, Norsebold, "Runic Letter Mannaz Man M"),
            new Glyph("ᛚ", 0.31, 0.069, -0.004, 0.311, 0.739, Norsebold, "Runic Letter Laukaz Lagu Logr L"),
            new Glyph("ᛜ", 0.418, 0.004, 0.142, 0.408, 0.579, Norsebold, "Runic Letter Ingwaz"),
            new Glyph("ᛞ", 0.559, 0.051, -0.015, 0.504, 0.74, Norsebold, "Runic Letter Dagaz Daeg D"),
            new Glyph("ᛟ", 0.441, 0.004, -0.011, 0.436, 0.739, Norsebold, "Runic Letter Othalan Ethel O"),
            new Glyph("♥", 1.0, 0.079, -0.039, 0.921, 0.796, Jp, "Black Heart Suit"),
            new Glyph("♦", 1.0, 0.139, -0.09, 0.861, 0.85, Jp, "Black Diamond Suit"),
            new Glyph("♣", 1.0, 0.064, -0.059, 0.936, 0.806, Jp, "Black Club Suit"),
            new Glyph("♠", 1.0, 0.083, -0.059, 0.917, 0.854, Jp, "Black Spade Suit"),
            new Glyph("☠", 1.2695, 0.1338, -0.1562, 1.1357, 0.8398, Emoji, "Skull And Crossbones"),
            new Glyph("⚔", 1.2695, 0.1221, -0.1562, 1.1475, 0.8398, Emoji, "Crossed Swords"),
            new Glyph("⚒", 1.2695, 0.0781, -0.1562, 1.1914, 0.8398, Emoji, "Hammer And Pick"),
            new Glyph("⚓", 1.2695, 0.1636, -0.1562, 1.106, 0.8398, Emoji, "Anchor"),
            new Glyph("☀", 1.0, 0.032, -0.089, 0.968, 0.848, Jp, "Black Sun With Rays"),
            new Glyph("☁", 1.0, 0.041, 0.026, 0.9748, 0.713, Jp, "Cloud"),
            new Glyph("☂", 1.0, 0.0859, -0.0591, 0.9273, 0.8112, Jp, "Umbrella"),
            new Glyph("❄", 1.2695, 0.1893, -0.1562, 1.0802, 0.8398, Emoji, "Snowflake"),
            new Glyph("⚡", 1.2695, 0.2393, -0.1562, 1.0303, 0.8398, Emoji, "High Voltage Sign"),
            new Glyph("♪", 1.0, 0.25, -0.08, 0.756, 0.84, Jp, "Eighth Note"),
            new Glyph("♫", 1.0, 0.024, -0.095, 0.845, 0.84, Jp, "Beamed Eighth Notes"),
            new Glyph("☕", 1.2695, 0.1807, -0.1562, 1.0889, 0.8398, Emoji, "Hot Beverage"),
            new Glyph("⚠", 1.0, 0.051, 0.004, 0.943, 0.815, Jp, "Warning Sign"),
            new Glyph("☢", 1.2695, 0.1367, -0.1562, 1.1328, 0.8398, Emoji, "Radioactive Sign"),
            new Glyph("☣", 1.2695, 0.1367, -0.1562, 1.1328, 0.8398, Emoji, "Biohazard Sign"),
            new Glyph("✔", 1.2695, 0.1318, -0.1562, 1.1377, 0.8398, Emoji, "Heavy Check Mark"),
            new Glyph("⚙", 1.2695, 0.1372, -0.1562, 1.1323, 0.8398, Emoji, "Gear"),
            new Glyph("☺", 1.2695, 0.1367, -0.1562, 1.1328, 0.8398, Emoji, "White Smiling Face"),
            new Glyph("☹", 1.2695, 0.1367, -0.1562, 1.1328, 0.8398, Emoji, "White Frowning Face"),
            new Glyph("✿", 1.0, 0.0175, -0.077, 0.9826, 0.844, Jp, "Black Florette"),
            new Glyph("❀", 1.0, 0.0175, -0.077, 0.9826, 0.844, Jp, "White Florette"),
            new Glyph("☘", 1.2695, 0.1562, -0.1562, 1.1133, 0.8398, Emoji, "Shamrock"),
            new Glyph("⚜", 1.2695, 0.166, -0.1562, 1.1035, 0.8398, Emoji, "Fleur-De-Lis"),
            new Glyph("🐺", 1.2695, 0.145, -0.1318, 1.1245, 0.8154, Emoji, "Wolf Face"),
            new Glyph("🐉", 1.2695, 0.1987, -0.1611, 1.0708, 0.8447, Emoji, "Dragon"),
            new Glyph("🐗", 1.2695, 0.1284, -0.1318, 1.1411, 0.8154, Emoji, "Boar"),
            new Glyph("🦌", 1.2695, 0.2812, -0.1562, 0.9883, 0.8398, Emoji, "Deer"),
            new Glyph("🐟", 1.2695, 0.0449, -0.0586, 1.2246, 0.7422, Emoji, "Fish"),
            new Glyph("🐝", 1.2695, 0.0908, -0.1562, 1.1787, 0.8398, Emoji, "Honeybee"),
            new Glyph("🐍", 1.2695, 0.1221, -0.1562, 1.1475, 0.8398, Emoji, "Snake"),
            new Glyph("🦇", 1.2695, 0.0537, -0.0342, 1.2158, 0.7178, Emoji, "Bat"),
            new Glyph("🏹", 1.2695, 0.1465, -0.1562, 1.123, 0.8398, Emoji, "Bow And Arrow"),
            new Glyph("🛡", 1.2695, 0.2183, -0.1562, 1.0513, 0.8398, Emoji, "Shield"),
            new Glyph("🔥", 1.2695, 0.2539, -0.1562, 1.0156, 0.8398, Emoji, "Fire"),
            new Glyph("💀", 1.2695, 0.2227, -0.1562, 1.0469, 0.8398, Emoji, "Skull"),
            new Glyph("🌲", 1.2695, 0.1826, -0.1562, 1.0869, 0.8398, Emoji, "Evergreen Tree"),
            new Glyph("⛵", 1.2695, 0.1846, -0.1562, 1.085, 0.8398, Emoji, "Sailboat"),
            new Glyph("🍖", 1.2695, 0.1714, -0.1562, 1.0981, 0.8398, Emoji, "Meat On Bone"),
            new Glyph("🍺", 1.2695, 0.2588, -0.1562, 1.0107, 0.8398, Emoji, "Beer Mug"),
            new Glyph("🪓", 1.2695, 0.1348, -0.1562, 1.1348, 0.8398, Emoji, "Axe"),
            new Glyph("⛏", 1.2695, 0.1494, -0.1562, 1.1201, 0.8398, Emoji, "Pick"),
            new Glyph("🗡", 1.2695, 0.1348, -0.1562, 1.1348, 0.8398, Emoji, "Dagger Knife"),
            new Glyph("🧭", 1.2695, 0.1152, -0.1562, 1.1543, 0.8398, Emoji, "Compass"),
            new Glyph("🔑", 1.2695, 0.1323, -0.1562, 1.1372, 0.8398, Emoji, "Key"),
            new Glyph("💎", 1.2695, 0.0635, -0.1562, 1.2061, 0.8398, Emoji, "Gem Stone"),
            new Glyph("🌙", 1.2695, 0.127, -0.1562, 1.1426, 0.8398, Emoji, "Crescent Moon"),
            new Glyph("⭐", 1.2695, 0.1138, -0.1562, 1.1558, 0.8398, Emoji, "White Medium Star"),
            new Glyph("A", 0.425, 0.025, -0.008, 0.409, 0.736, Norsebold, "Latin Capital Letter A"),
            new Glyph("B", 0.392, 0.063, -0.014, 0.375, 0.746, Norsebold, "Latin Capital Letter B"),
            new Glyph("C", 0.31, 0.008, -0.013, 0.304, 0.75, Norsebold, "Latin Capital Letter C"),
            new Glyph("D", 0.396, 0.065, -0.011, 0.389, 0.748, Norsebold, "Latin Capital Letter D"),
            new Glyph("E", 0.362, 0.062, -0.003, 0.337, 0.736, Norsebold, "Latin Capital Letter E"),
            new Glyph("F", 0.348, 0.063, -0.002, 0.327, 0.736, Norsebold, "Latin Capital Letter F"),
            new Glyph("G", 0.375, 0.015, -0.011, 0.334, 0.749, Norsebold, "Latin Capital Letter G"),
            new Glyph("H", 0.469, 0.06, -0.003, 0.41, 0.741, Norsebold, "Latin Capital Letter H"),
            new Glyph("I", 0.242, 0.063, -0.002, 0.179, 0.736, Norsebold, "Latin Capital Letter I"),
            new Glyph("J", 0.279, 0.011, -0.016, 0.214, 0.736, Norsebold, "Latin Capital Letter J"),
            new Glyph("K", 0.418, 0.059, -0.006, 0.41, 0.74, Norsebold, "Latin Capital Letter K"),
            new Glyph("L", 0.332, 0.062, -0.004, 0.315, 0.741, Norsebold, "Latin Capital Letter L"),
            new Glyph("M", 0.493, 0.06, -0.002, 0.436, 0.743, Norsebold, "Latin Capital Letter M"),
            new Glyph("N", 0.466, 0.062, -0.003, 0.405, 0.745, Norsebold, "Latin Capital Letter N"),
            new Glyph("O", 0.416, 0.02, -0.001, 0.399, 0.739, Norsebold, "Latin Capital Letter O"),
            new Glyph("P", 0.374, 0.061, -0.003, 0.364, 0.75, Norsebold, "Latin Capital Letter P"),
            new Glyph("Q", 0.418, 0.019, -0.158, 0.413, 0.743, Norsebold, "Latin Capital Letter Q"),
            new Glyph("R", 0.409, 0.062, -0.008, 0.404, 0.751, Norsebold, "Latin Capital Letter R"),
            new Glyph("S", 0.315, 0.028, -0.019, 0.299, 0.749, Norsebold, "Latin Capital Letter S"),
            new Glyph("T", 0.348, 0.012, -0.004, 0.34, 0.738, Norsebold, "Latin Capital Letter T"),
            new Glyph("U", 0.465, 0.069, -0.01, 0.411, 0.735, Norsebold, "Latin Capital Letter U"),
            new Glyph("V", 0.43, 0.02, -0.006, 0.41, 0.74, Norsebold, "Latin Capital Letter V"),
            new Glyph("W", 0.509, 0.045, -0.004, 0.468, 0.742, Norsebold, "Latin Capital Letter W"),
            new Glyph("X", 0.415, 0.019, -0.012, 0.402, 0.745, Norsebold, "Latin Capital Letter X"),
            new Glyph("Y", 0.4, 0.019, -0.003, 0.391, 0.74, Norsebold, "Latin Capital Letter Y"),
            new Glyph("Z", 0.361, 0.026, -0.004, 0.327, 0.736, Norsebold, "Latin Capital Letter Z"),
            new Glyph("a", 0.425, 0.025, -0.008, 0.409, 0.736, Norsebold, "Latin Small Letter A"),
            new Glyph("b", 0.392, 0.063, -0.014, 0.375, 0.746, Norsebold, "Latin Small Letter B"),
            new Glyph("c", 0.31, 0.008, -0.013, 0.304, 0.75, Norsebold, "Latin Small Letter C"),
            new Glyph("d", 0.396, 0.065, -0.011, 0.389, 0.748, Norsebold, "Latin Small Letter D"),
            new Glyph("e", 0.362, 0.062, -0.003, 0.337, 0.736, Norsebold, "Latin Small Letter E"),
            new Glyph("f", 0.348, 0.063, -0.002, 0.327, 0.736, Norsebold, "Latin Small Letter F"),
            new Glyph("g", 0.375, 0.015, -0.011, 0.334, 0.749, Norsebold, "Latin Small Letter G"),
            new Glyph("h", 0.469, 0.06, -0.003, 0.41, 0.741, Norsebold, "Latin Small Letter H"),
            new Glyph("i", 0.242, 0.063, -0.002, 0.179, 0.736, Norsebold, "Latin Small Letter I"),
            new Glyph("j", 0.279, 0.011, -0.016, 0.214, 0.736, Norsebold, "Latin Small Letter J"),
            new Glyph("k", 0.418, 0.059, -0.006, 0.41, 0.74, Norsebold, "Latin Small Letter K"),
            new Glyph("l", 0.332, 0.062, -0.004, 0.315, 0.741, Norsebold, "Latin Small Letter L"),
            new Glyph("m", 0.493, 0.06, -0.002, 0.436, 0.743, Norsebold, "Latin Small Letter M"),
            new Glyph("n", 0.466, 0.062, -0.003, 0.405, 0.745, Norsebold, "Latin Small Letter N"),
            new Glyph("o", 0.416, 0.02, -0.001, 0.399, 0.739, Norsebold, "Latin Small Letter O"),
            new Glyph("p", 0.374, 0.061, -0.003, 0.364, 0.75, Norsebold, "Latin Small Letter P"),
            new Glyph("q", 0.418, 0.019, -0.158, 0.413, 0.743, Norsebold, "Latin Small Letter Q"),
            new Glyph("r", 0.409, 0.062, -0.008, 0.404, 0.751, Norsebold, "Latin Small Letter R"),
            new Glyph("s", 0.315, 0.028, -0.019, 0.299, 0.749, Norsebold, "Latin Small Letter S"),
            new Glyph("t", 0.348, 0.012, -0.004, 0.34, 0.738, Norsebold, "Latin Small Letter T"),
            new Glyph("u", 0.465, 0.069, -0.01, 0.411, 0.735, Norsebold, "Latin Small Letter U"),
            new Glyph("v", 0.43, 0.02, -0.006, 0.41, 0.74, Norsebold, "Latin Small Letter V"),
            new Glyph("w", 0.509, 0.045, -0.004, 0.468, 0.742, Norsebold, "Latin Small Letter W"),
            new Glyph("x", 0.415, 0.019, -0.012, 0.402, 0.745, Norsebold, "Latin Small Letter X"),
            new Glyph("y", 0.4, 0.019, -0.003, 0.391, 0.74, Norsebold, "Latin Small Letter Y"),
            new Glyph("z", 0.361, 0.026, -0.004, 0.327, 0.736, Norsebold, "Latin Small Letter Z"),
            new Glyph("0", 0.44, 0.018, -0.013, 0.426, 0.739, Norsebold, "Digit Zero"),
            new Glyph("1", 0.293, 0.009, 0.0, 0.248, 0.739, Norsebold, "Digit One"),
            new Glyph("2", 0.385, 0.022, -0.002, 0.359, 0.74, Norsebold, "Digit Two"),
            new Glyph("3", 0.345, 0.021, -0.017, 0.324, 0.741, Norsebold, "Digit Three"),
            new Glyph("4", 0.401, 0.023, -0.005, 0.352, 0.741, Norsebold, "Digit Four"),
            new Glyph("5", 0.348, 0.022, -0.022, 0.326, 0.736, Norsebold, "Digit Five"),
            new Glyph("6", 0.422, 0.018, -0.002, 0.412, 0.752, Norsebold, "Digit Six"),
            new Glyph("7", 0.375, 0.032, -0.014, 0.348, 0.737, Norsebold, "Digit Seven"),
            new Glyph("8", 0.425, 0.022, -0.003, 0.405, 0.738, Norsebold, "Digit Eight"),
            new Glyph("9", 0.411, 0.014, -0.011, 0.4, 0.736, Norsebold, "Digit Nine"),
            new Glyph(".", 0.174, 0.01, -0.008, 0.163, 0.154, Norsebold, "Full Stop"),
            new Glyph(",", 0.182, -0.005, -0.11, 0.172, 0.148, Norsebold, "Comma"),
            new Glyph(":", 0.174, 0.01, -0.014, 0.163, 0.486, Norsebold, "Colon"),
            new Glyph(";", 0.182, -0.006, -0.116, 0.171, 0.486, Norsebold, "Semicolon"),
            new Glyph("!", 0.238, 0.042, -0.006, 0.195, 0.731, Norsebold, "Exclamation Mark"),
            new Glyph("?", 0.352, 0.006, -0.008, 0.331, 0.735, Norsebold, "Question Mark"),
            new Glyph("-", 0.258, 0.016, 0.315, 0.24, 0.415, Norsebold, "Hyphen-Minus"),
            new Glyph("+", 0.38, 0.019, 0.171, 0.361, 0.563, Norsebold, "Plus Sign"),
            new Glyph("=", 0.38, 0.019, 0.238, 0.361, 0.486, Norsebold, "Equals Sign"),
            new Glyph("/", 0.339, -0.009, -0.047, 0.343, 0.776, Norsebold, "Solidus"),
            new Glyph("(", 0.231, 0.028, -0.088, 0.235, 0.818, Norsebold, "Left Parenthesis"),
            new Glyph(")", 0.229, -0.004, -0.093, 0.201, 0.82, Norsebold, "Right Parenthesis"),
            new Glyph("'", 0.136, 0.022, 0.517, 0.113, 0.736, Norsebold, "Apostrophe"),
            new Glyph("\"", 0.262, 0.026, 0.519, 0.235, 0.738, Norsebold, "Quotation Mark"),
            new Glyph("&", 0.518, 0.01, -0.015, 0.532, 0.74, Norsebold, "Ampersand"),
            new Glyph("%", 0.579, 0.006, -0.011, 0.574, 0.743, Norsebold, "Percent Sign"),
            new Glyph("*", 0.221, 0.008, 0.56, 0.213, 0.773, Norsebold, "Asterisk"),
            new Glyph("#", 0.421, 0.007, -0.003, 0.417, 0.735, Norsebold, "Number Sign"),
            new Glyph("@", 0.561, -0.002, 0.046, 0.545, 0.666, Norsebold, "Commercial At"),
            new Glyph("<", 0.38, 0.019, 0.17, 0.361, 0.573, Norsebold, "Less-Than Sign"),
            new Glyph(">", 0.38, 0.019, 0.167, 0.361, 0.57, Norsebold, "Greater-Than Sign"),
            new Glyph("Á", 0.425, 0.025, -0.008, 0.409, 0.885, Norsebold, "Latin Capital Letter A With Acute"),
            new Glyph("É", 0.362, 0.062, -0.003, 0.337, 0.885, Norsebold, "Latin Capital Letter E With Acute"),
            new Glyph("Í", 0.242, 0.063, -0.002, 0.238, 0.885, Norsebold, "Latin Capital Letter I With Acute"),
            new Glyph("Ó", 0.416, 0.02, -0.001, 0.399, 0.885, Norsebold, "Latin Capital Letter O With Acute"),
            new Glyph("Ö", 0.416, 0.02, -0.001, 0.399, 0.869, Norsebold, "Latin Capital Letter O With Diaeresis"),
            new Glyph("Ő", 0.416, 0.02, -0.001, 0.399, 0.88, Norsebold, "Latin Capital Letter O With Double Acute"),
            new Glyph("Ú", 0.465, 0.069, -0.01, 0.411, 0.885, Norsebold, "Latin Capital Letter U With Acute"),
            new Glyph("Ü", 0.465, 0.069, -0.01, 0.411, 0.869, Norsebold, "Latin Capital Letter U With Diaeresis"),
            new Glyph("Ű", 0.465, 0.069, -0.01, 0.411, 0.88, Norsebold, "Latin Capital Letter U With Double Acute"),
            new Glyph("á", 0.425, 0.025, -0.008, 0.409, 0.885, Norsebold, "Latin Small Letter A With Acute"),
            new Glyph("é", 0.362, 0.062, -0.003, 0.337, 0.885, Norsebold, "Latin Small Letter E With Acute"),
            new Glyph("í", 0.242, 0.041, -0.002, 0.201, 0.885, Norsebold, "Latin Small Letter I With Acute"),
            new Glyph("ó", 0.416, 0.02, -0.001, 0.399, 0.885, Norsebold, "Latin Small Letter O With Acute"),
            new Glyph("ö", 0.416, 0.02, -0.001, 0.399, 0.869, Norsebold, "Latin Small Letter O With Diaeresis"),
            new Glyph("ő", 0.416, 0.02, -0.001, 0.399, 0.88, Norsebold, "Latin Small Letter O With Double Acute"),
            new Glyph("ú", 0.465, 0.069, -0.01, 0.411, 0.885, Norsebold, "Latin Small Letter U With Acute"),
            new Glyph("ü", 0.465, 0.069, -0.01, 0.411, 0.869, Norsebold, "Latin Small Letter U With Diaeresis"),
            new Glyph("ű", 0.465, 0.069, -0.01, 0.411, 0.88, Norsebold, "Latin Small Letter U With Double Acute"),
            new Glyph("Ä", 0.425, 0.025, -0.008, 0.409, 0.869, Norsebold, "Latin Capital Letter A With Diaeresis"),
            new Glyph("ä", 0.425, 0.025, -0.008, 0.409, 0.869, Norsebold, "Latin Small Letter A With Diaeresis"),
            new Glyph("ß", 0.422, 0.054, -0.018, 0.423, 0.737, Norsebold, "Latin Small Letter Sharp S"),
            new Glyph("À", 0.425, 0.025, -0.008, 0.409, 0.885, Norsebold, "Latin Capital Letter A With Grave"),
            new Glyph("à", 0.425, 0.025, -0.008, 0.409, 0.885, Norsebold, "Latin Small Letter A With Grave"),
            new Glyph("È", 0.362, 0.062, -0.003, 0.337, 0.885, Norsebold, "Latin Capital Letter E With Grave"),
            new Glyph("è", 0.362, 0.062, -0.003, 0.337, 0.885, Norsebold, "Latin Small Letter E With Grave"),
            new Glyph("Ì", 0.242, 0.03, -0.002, 0.182, 0.885, Norsebold, "Latin Capital Letter I With Grave"),
            new Glyph("ì", 0.242, 0.045, -0.002, 0.197, 0.885, Norsebold, "Latin Small Letter I With Grave"),
            new Glyph("Ò", 0.416, 0.02, -0.001, 0.399, 0.885, Norsebold, "Latin Capital Letter O With Grave"),
            new Glyph("ò", 0.416, 0.02, -0.001, 0.399, 0.885, Norsebold, "Latin Small Letter O With Grave"),
            new Glyph("Ù", 0.465, 0.069, -0.01, 0.411, 0.885, Norsebold, "Latin Capital Letter U With Grave"),
            new Glyph("ù", 0.465, 0.069, -0.01, 0.411, 0.885, Norsebold, "Latin Small Letter U With Grave"),
            new Glyph("Â", 0.425, 0.025, -0.008, 0.409, 0.887, Norsebold, "Latin Capital Letter A With Circumflex"),
            new Glyph("â", 0.425, 0.025, -0.008, 0.409, 0.887, Norsebold, "Latin Small Letter A With Circumflex"),
            new Glyph("Ê", 0.362, 0.062, -0.003, 0.337, 0.887, Norsebold, "Latin Capital Letter E With Circumflex"),
            new Glyph("ê", 0.362, 0.062, -0.003, 0.337, 0.887, Norsebold, "Latin Small Letter E With Circumflex"),
            new Glyph("Î", 0.242, 0.018, -0.002, 0.238, 0.887, Norsebold, "Latin Capital Letter I With Circumflex"),
            new Glyph("î", 0.242, 0.011, -0.002, 0.231, 0.887, Norsebold, "Latin Small Letter I With Circumflex"),
            new Glyph("Ô", 0.416, 0.02, -0.001, 0.399, 0.887, Norsebold, "Latin Capital Letter O With Circumflex"),
            new Glyph("ô", 0.416, 0.02, -0.001, 0.399, 0.887, Norsebold, "Latin Small Letter O With Circumflex"),
            new Glyph("Û", 0.465, 0.069, -0.01, 0.411, 0.887, Norsebold, "Latin Capital Letter U With Circumflex"),
            new Glyph("û", 0.465, 0.069, -0.01, 0.411, 0.887, Norsebold, "Latin Small Letter U With Circumflex"),
            new Glyph("Ç", 0.31, 0.008, -0.164, 0.304, 0.75, Norsebold, "Latin Capital Letter C With Cedilla"),
            new Glyph("ç", 0.31, 0.008, -0.164, 0.304, 0.75, Norsebold, "Latin Small Letter C With Cedilla"),
            new Glyph("Ñ", 0.466, 0.062, -0.003, 0.405, 0.876, Norsebold, "Latin Capital Letter N With Tilde"),
            new Glyph("ñ", 0.466, 0.062, -0.003, 0.405, 0.876, Norsebold, "Latin Small Letter N With Tilde"),
        };

        /// <summary>
        /// Map from Ch to Glyph. It stays null until the first Find call fills it from Glyphs and
        /// is never rebuilt or cleared afterward.
        /// </summary>
        private static Dictionary<string, Glyph> byChar;

        /// <summary>
        /// Returns the Glyph whose Ch equals ch, or null when ch is null or not in the table. The
        /// default string comparer is ordinal and case-sensitive, so "A" and "a" find different
        /// rows. The key is the whole string because some pictographs, such as the wolf face, lie
        /// outside the Basic Multilingual Plane. They take two UTF-16 code units and could not be
        /// held in a single char.
        /// </summary>
        public static Glyph Find(string ch)
        {
            // Builds the map on the first call only; later calls go straight to the lookup.
            if (byChar == null)
            {
                // Filled in a local variable and assigned to byChar only after the loop ends. If
                // the loop throws, byChar stays null and the next call tries the build again.
                var map = new Dictionary<string, Glyph>();
                // The indexer overwrites instead of throwing on a repeated key. If two rows ever
                // share a Ch, the later one in Glyphs wins; Add would throw instead.
                foreach (var g in Glyphs) map[g.Ch] = g;
                byChar = map;
            }
            // Out target for TryGetValue. It is only returned when the lookup succeeds.
            Glyph glyph;
            // The null test must come first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key; with the test, Find(null) returns null.
            // Example: Find("a") gives the small-a row with Adv 0.425 and the Norsebold font.
            // Find("Z") and Find("z") return rows with the same five numbers but different names.
            return ch != null && byChar.TryGetValue(ch, out glyph) ? glyph : null;
        }

        /// <summary>
        /// Read-only record of per-font metrics. One instance is shared by reference among every
        /// Glyph built with it. No equality members are defined, so comparing two Glyph.Font values
        /// with == tests whether they are the same instance.
        /// </summary>
        public sealed class Font
        {
            /// <summary>
            /// Identifier given at construction; it is lowercase in all three instances above.
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Stored as passed, with no range check. Example: Jp's 1.16 lies above the 0.88 top of
            /// its full block.
            /// </summary>
            public readonly double Ascent;
            /// <summary>
            /// Stored as passed. Example: Jp's -0.288 lies below the -0.12 bottom of its full block
            /// and frame pieces.
            /// </summary>
            public readonly double Descent;
            /// <summary>
            /// Stored as passed; any double is accepted, including zero.
            /// </summary>
            public readonly double Bold;

            /// <summary>
            /// Parameters a and d go to Ascent and Descent in that order. Both are plain doubles
            /// and nothing is checked, so a call site that swaps them still compiles and runs.
            /// </summary>
            public Font(string name, double a, double d, double bold)
            {
                Name = name;
                Ascent = a;
                Descent = d;
                Bold = bold;
            }
        }

        /// <summary>
        /// Read-only per-string record. Rows may repeat their numbers exactly. Each plain lowercase
        /// Latin letter carries the same five metrics as its uppercase partner, and some runes
        /// reuse a letter's values: ᛒ matches B and ᚱ matches R. Changing one row does not change
        /// its twin.
        /// </summary>
        public sealed class Glyph
        {
            /// <summary>
            /// Key that Find matches against. It is compared as a whole string, so it may hold a
            /// surrogate pair.
            /// </summary>
            public readonly string Ch;
            /// <summary>
            /// Display name. It is passed last to the constructor even though it is declared second
            /// here.
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Advance in the same units as the box: 1.0 for Jp rows, 1.2695 for Emoji rows, and a
            /// per-character value for Norsebold rows.
            /// </summary>
            public readonly double Adv;
            public readonly double X0;
            /// <summary>
            /// Y0 and Y1 give the vertical extent. Example: ■ spans -0.02 to 0.78, and with x 0.1
            /// to 0.9 that makes a 0.8 by 0.8 square.
            /// </summary>
            public readonly double Y0;
            public readonly double X1;
            /// <summary>
            /// Accents raise this value. Á reaches 0.885 where A stops at 0.736, a rise of 0.149,
            /// while the other four numbers stay the same.
            /// </summary>
            public readonly double Y1;
            /// <summary>
            /// Shared reference to one of the Font instances, not a copy. Every row in Glyphs
            /// points at Jp, Norsebold or Emoji.
            /// </summary>
            public readonly Font Font;

            /// <summary>
            /// Argument order differs from field order, with name last. Nothing is validated, so a
            /// null font or swapped coordinates are stored unchanged.
            /// </summary>
            public Glyph(string ch, double adv, double x0, double y0, double x1, double y1, Font font, string name)
            {
                Ch = ch;
                Adv = adv;
                X0 = x0;
                Y0 = y0;
                X1 = x1;
                Y1 = y1;
                Font = font;
                Name = name;
            }
        }

        /// <summary>
        /// Labels for Groups by index: GroupNames[i] names Groups[i]. Both arrays hold six entries,
        /// so a new group needs an entry in each array at the same position.
        /// </summary>
        public static readonly string[] GroupNames = {
            "Arrows",
            "Shapes",
            "Frames",
            "Runes",
            "Symbols",
            "Emoji",
        };

        /// <summary>
        /// Each inner array lists Ch strings taken from Glyphs, in the order they appear there, so
        /// Find resolves each of them. The frame pieces share edges so neighbours join up. ═ spans
        /// y 0.32 to 0.44 and ║ spans x 0.44 to 0.56. ╔ covers x 0.44 to 1.0 and y -0.12 to 0.44,
        /// meeting both bands. The light set works the same way, with y 0.36 to 0.40 and x 0.48 to
        /// 0.52.
        /// </summary>
        public static readonly string[][] Groups = {
            new[] { "←", "↑", "→", "↓", "↔", "↕", "⇦", "⇧", "⇨", "⇩", "⬅", "⬆", "⬇" },
            new[] { "●", "○", "■", "□", "▲", "△", "▼", "▽", "◆", "◇", "★", "☆", "✚", "✖", "◉", "◎", "◐", "◑" },
            new[] {
                "═", "║", "╔", "╗", "╚", "╝", "╠", "╣", "╦", "╩", "╬",
                "─", "│", "┌", "┐", "└", "┘", "├", "┤", "┬", "┴", "┼",
                "▀", "▄", "▌", "▐", "█", "▓", "▒", "░", "▚", "▞",
            },
            new[] {
                "ᚠ", "ᚢ", "ᚦ", "ᚨ", "ᚱ", "ᚲ", "ᚷ", "ᚹ", "ᚺ", "ᚾ", "ᛁ", "ᛃ", "ᛇ", "ᛈ", "ᛉ", "ᛊ", "ᛏ", "ᛒ", "ᛖ", "ᛗ", "ᛚ", "ᛜ", "ᛞ", "ᛟ",
            },
            new[] {
                "♥", "♦", "♣", "♠", "☠", "⚔", "⚒", "⚓", "☀", "☁", "☂", "❄", "⚡", "♪", "♫", "☕", "⚠", "☢", "☣", "✔", "⚙", "☺", "☹", "✿", "❀", "☘", "⚜",
            },
            new[] {
                "🐺", "🐉", "🐗", "🦌", "🐟", "🐝", "🐍", "🦇", "🏹", "🛡", "🔥", "💀", "🌲", "⛵", "🍖", "🍺", "🪓", "⛏", "🗡", "🧭", "🔑", "💎", "🌙", "⭐",
            },
        };

        /// <summary>
        /// Short list of strings from Glyphs. █, ▓, ▒, ░ and ▚ each cover x 0.0 to 1.0 and y -0.12
        /// to 0.88. That is their whole 1.0 advance and a band 1.0 high, so neighbouring cells meet
        /// with no gap. ■, ● and ◆ leave margins; for example, ■ runs only from 0.1 to 0.9.
        /// </summary>
        public static readonly string[] PatternGlyphs = {
            "█", "▓", "▒", "░", "■", "●", "◆", "▚",
        };
    }
}

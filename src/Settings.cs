/*
 * Binds each of the mod's options to an entry in the BepInEx config file, each with a section, a
 * key, a default and the help text written beside it. Plugin.Awake builds one instance from its
 * own Config and keeps it in a static field, so the window reads and writes the same entries. Each
 * field is set once, in the constructor; only the entry's Value changes afterwards.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CardTable
{
    // The mod's options, in the BepInEx config file. The window changes
    // several of them while it is open, through the same entries.
    internal sealed class Settings
    {
        public readonly ConfigEntry<KeyCode> WindowKey;
        public readonly ConfigEntry<bool> DrawThree;
        public readonly ConfigEntry<bool> Animations;
        /// <summary>
        /// Holds a TableSize, so only the names of that enum are valid values in the file.
        /// </summary>
        public readonly ConfigEntry<TableSize> Size;
        /// <summary>
        /// Paired with WindowY; -1 in this entry is the value the description says keeps the window
        /// with the other mods' windows.
        /// </summary>
        public readonly ConfigEntry<float> WindowX;
        public readonly ConfigEntry<float> WindowY;
        public readonly ConfigEntry<bool> HelpSeen;
        public readonly ConfigEntry<bool> ShowIcon;
        public readonly ConfigEntry<TableGame> Game;
        public readonly ConfigEntry<int> GoFishSeats;
        public readonly ConfigEntry<bool> GoFishHelpSeen;
        public readonly ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Bind returns the value already saved under a section and key, or the default given here
        /// when the file has none.
        /// </summary>
        public Settings(ConfigFile config)
        {
            WindowKey = config.Bind("Keys", "WindowKey", KeyCode.None,
                "Opens and closes the Card Table window. None by default (every F key is taken by other mods): click the cards icon instead.");
            DrawThree = config.Bind("Solitaire", "DrawThree", false,
                "Turn over three cards at a time from the deck instead of one. Also the Draw button in the window, which changes it straight away, in the game you're playing too.");
            Animations = config.Bind("Display", "Animations", true,
                "Cards slide to where they go, and the deal flies out from the deck.");
            Size = config.Bind("Display", "Size", TableSize.Medium,
                "How big the table is: Medium or Large. Also the size button in the window. The cards are pixel art, so they grow in whole steps; on a small screen Large may come out as Medium.");
            WindowX = config.Bind("Display", "WindowX", -1f,
                "Where you dragged the window to: its left edge, in pixels on a 1080-pixel-high screen. -1 keeps it with the other mods' windows. Double-clicking the window's title row sets this back to -1.");
            WindowY = config.Bind("Display", "WindowY", -1f,
                "Where you dragged the window to: its top edge, in pixels on a 1080-pixel-high screen.");
            HelpSeen = config.Bind("Display", "HelpSeen", false,
                "The how-to-play card (the ? button) shows by itself the first time you open the window, and this remembers that it has. Set it to false to see it by itself again.");
            ShowIcon = config.Bind("Display", "ShowIcon", true,
                "Show a cards icon in the row of mod icons at the bottom-right. Clicking it opens and closes the window.");
            Game = config.Bind("Display", "Game", TableGame.Solitaire,
                "The game the window shows: Solitaire or GoFish. Also the tabs in the window's title row, which remember the last one you picked.");
            // Saved under the key Players, not the field's name; BepInEx's AcceptableValueRange
            // keeps the value between 2 and 6.
            GoFishSeats = config.Bind("GoFish", "Players", 4,
                new ConfigDescription("How many seats a Go Fish table you start has, you included (2 to 6). Computer players fill the ones nobody's in. Also the Players buttons in the window.",
                    new AcceptableValueRange<int>(2, 6)));
            // Shares the key HelpSeen with the Solitaire entry, and the section GoFish keeps the
            // two apart.
            GoFishHelpSeen = config.Bind("GoFish", "HelpSeen", false,
                "The how-to-play card for Go Fish shows by itself the first time you open the Go Fish tab, and this remembers that it has.");
            // Saved under the key LogMessages in the Debug section.
            DebugLog = config.Bind("Debug", "LogMessages", false,
                "Write every Go Fish message sent to and from other players to the BepInEx log.");
        }
    }
}

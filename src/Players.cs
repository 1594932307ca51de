using System;
using System.Collections.Generic;
using OnTogetherMods.Shared;
using UnityEngine.SceneManagement;

namespace CardTable
{
    // How the window writes the people around the table.
    internal static class Players
    {
        /// <summary>
        /// Outside this build index, names come only from remembered tags or the network.
        /// </summary>
        private const int WorldScene = 2; // the `World` scene
        /// <summary>
        /// Measured in unscaled time, so names still refresh while the game's time scale is slowed
        /// or stopped.
        /// </summary>
        private const float Refresh = 1f; // a name is looked up again after a second

        private static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        private static readonly Dictionary<ulong, float> LookedAt = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, string> NameTags = new Dictionary<ulong, string>();

        public static string Name(ulong steamId)
        {
            var now = UnityEngine.Time.unscaledTime;
            string name;
            float seen;
            // A name is served from the cache only when both the name and its look-up time are
            // stored and the entry is under a second old. Entries are kept per steam id and never
            // removed.
            if (Names.TryGetValue(steamId, out name) && LookedAt.TryGetValue(steamId, out seen) && now - seen < Refresh)
            {
                return name;
            }

            name = RichName.ForImgui(TagName(steamId));
            Names[steamId] = name;
            LookedAt[steamId] = now;
            return name;
        }

        // The name on a player's panel wins while it can be reached, and is
        // remembered so it still wins once the panel is gone; with none ever
        // seen, the plain network name is used.
        private static string TagName(ulong steamId)
        {
            var stableName = PlayerNames.Of(PlayerOf(steamId));
            if (stableName != null)
            {
                NameTags[steamId] = stableName;
                return stableName;
            }

            string tagged;
            return NameTags.TryGetValue(steamId, out tagged) ? tagged : PlayerNames.Plain(CardNet.NameOf(steamId));
        }

        // The player in the panel's slot for this steam id, only in the world
        // scene; null when there is no panel or no such player.
        private static PlayerController PlayerOf(ulong steamId)
        {
            if (steamId == 0 || SceneManager.GetActiveScene().buildIndex != WorldScene)
            {
                return null;
            }

            try
            {
                var panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel == null || panel.PlayerSteamIDs == null || panel.PlayerControllers == null)
                {
                    return null;
                }

                // The panel keeps steam ids as strings, so the id is matched in its decimal form.
                var slot = panel.PlayerSteamIDs.IndexOf(steamId.ToString());
                var player = slot >= 0 && slot < panel.PlayerControllers.Count ? panel.PlayerControllers[slot] : null;
                // This comparison uses Unity's null check, so a destroyed controller comes back as
                // a real null.
                return player != null ? player : null;
            }
            catch (Exception)
            {
                // Any failure while reading the panel counts as no player.
                return null;
            }
        }

        // A computer player's name, in its own colour; the index wraps round
        // the list of names.
        public static string Bot(int index)
        {
            // The double modulo keeps a negative index in range. For example, with 5 names, -1
            // gives ((-1 % 5) + 5) % 5 = 4. BotNames must not be empty.
            var botName = GoFishHost.BotNames[((index % GoFishHost.BotNames.Length) + GoFishHost.BotNames.Length) % GoFishHost.BotNames.Length];
            return "<color=" + BotColour + ">Bot " + botName + "</color>";
        }

        private const string BotColour = "#DCE3F0FF";
    }
}

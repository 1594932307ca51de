/*
 * Keeps one JSON file in the BepInEx config folder, holding the unfinished solitaire game and the
 * solitaire and go fish stats. Load fills the three fields from it and leaves them as they were
 * when the file is absent or unreadable. Save writes the current game snapshot and both stats
 * objects back together. The stats objects are shared and changed in place by other code, and each
 * Save writes whatever they hold at that moment.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;

namespace CardTable
{
    internal sealed class SolitaireStats
    {
        public int Played, Won, Streak, BestStreak, FewestMoves;
        public double BestSeconds;
    }

    internal sealed class GoFishStats
    {
        public int Played, Won, Books, MostBooks;
    }

    // One file: the game in progress and the scores.
    // Nothing after the version number may ever change meaning.
    internal sealed class Store
    {
        public string FilePath { get; } = Path.Combine(Paths.ConfigPath, "CardTable.json");
        public Solitaire.Saved SavedGame;
        public SolitaireStats Stats = new SolitaireStats();
        public GoFishStats FishStats = new GoFishStats();

        public void Load()
        {
            if (!File.Exists(FilePath)) return;
            try
            {
                // A file holding just null deserializes to null, hence the null-conditionals. Any
                // missing section gets fresh zeroed stats, and a missing game leaves SavedGame
                // null.
                var file = JsonConvert.DeserializeObject<StoreFile>(File.ReadAllText(FilePath));
                SavedGame = file?.Solitaire;
                Stats = file?.SolitaireStats ?? new SolitaireStats();
                FishStats = file?.GoFishStats ?? new GoFishStats();
            }
            catch (Exception e)                  // one scratch must not eat the scores
            {
                // If reading fails, the fields keep their earlier values. The copy overwrites any
                // earlier .bad file, so only the latest unreadable file is kept.
                string aside = FilePath + ".bad";
                Plugin.Log.LogError("Couldn't read " + FilePath + ", so it was copied to " + aside + ": " + e.Message);
                try { File.Copy(FilePath, aside, true); } catch (Exception e2) { Plugin.Log.LogError(e2); }
            }
        }

        public void Save(Solitaire game)
        {
            // Errors are logged and swallowed, so a failed save never reaches the caller. The full
            // text goes to a temp file first, so a failed write leaves the old file untouched.
            try
            {
                var file = new StoreFile { Solitaire = game.Save(), SolitaireStats = Stats, GoFishStats = FishStats };
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(file, Formatting.Indented));
                // The two-argument File.Move throws when the target exists, so the old file is
                // deleted first.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temp, FilePath);
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't save to " + FilePath + ": " + e); }
        }

        sealed class StoreFile
        {
            /// <summary>
            /// Every save writes 1 here, and Load never reads it back.
            /// </summary>
            public int Version = 1;
            public Solitaire.Saved Solitaire;
            public SolitaireStats SolitaireStats;
            public GoFishStats GoFishStats;
        }
    }
}

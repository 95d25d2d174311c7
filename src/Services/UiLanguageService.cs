/*
 * Switches WinForms button captions between English and Greek and shrinks fonts for the longer
 * Greek text. CurrentLanguage is a process-wide setting read on each call. ApplyButtons walks a
 * control tree and stores, per button, the caption and font it had the first time it was visited.
 * Every later pass works from those stored values, so changing the language and reapplying
 * switches cleanly in either direction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Services
{
    public static class UiLanguageService
    {
        public const string LanguageEnglish = "EN";
        public const string LanguageGreek = "EL";

        /// <summary>
        /// Lookup ignores case; captions not listed here are left as they are, and some entries
        /// deliberately map to the same English text.
        /// </summary>
        private static readonly Dictionary<string, string> GreekButtons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PLAY", "ΠΑΙΞΕ" },
            { "PAUSE", "ΠΑΥΣΗ" },
            { "STOP", "ΣΤΟΠ" },
            { "SAVE", "ΑΠΟΘΗΚΕΥΣΗ" },
            { "CLEAR", "ΚΑΘΑΡΙΣΜΟΣ" },
            { "CANCEL", "ΑΚΥΡΟ" },
            { "OK", "ΟΚ" },
            { "YES", "ΝΑΙ" },
            { "NO", "ΟΧΙ" },
            { "ADD FOLDER", "ΠΡΟΣΘ. ΦΑΚΕΛΟΥ" },
            { "ADD SONGS", "ΠΡΟΣΘ. ΤΡΑΓΟΥΔΙΑ" },
            { "REMOVE", "ΑΦΑΙΡΕΣΗ" },
            { "REMOVE FOLDER", "ΑΦΑΙΡΕΣΗ ΦΑΚ." },
            { "OPEN LOCATION", "ΑΝΟΙΓΜΑ ΘΕΣΗΣ" },
            { "ADD FIRST", "ΠΡΩΤΟ" },
            { "LOAD A", "ΦΟΡΤΩΣΗ A" },
            { "LOAD B", "ΦΟΡΤΩΣΗ B" },
            { "IMPORT SONG", "ΕΙΣΑΓΩΓΗ" },
            { "SPOTS", "ΣΠΟΤ" },
            { "BROADCAST START", "ΑΝΑΜΕΤΑΔΟΣΗ" },
            { "REBROADCAST STOP", "ΣΤΟΠ ΑΝΑΜΕΤ." },
            { "BROADCAST SETTINGS", "ΡΥΘΜ. ΑΝΑΜΕΤ." },
            { "RELINK FOLDER", "ΕΠΑΝΑΣΥΝΔΕΣΗ" },
            { "CLEAN MISSING", "ΚΑΘΑΡ. ΧΑΜΕΝΩΝ" },
            { "SCHEDULE", "ΠΡΟΓΡΑΜΜΑ" },
            { "SCHEDULE INFO", "ΠΛΗΡ. ΠΡΟΓΡ." },
            { "CREATE PROGRAM", "ΔΗΜ. ΠΡΟΓΡ." },
            { "AUTO CUE SCAN", "AUTO CUE SCAN" },
            { "MONITOR", "ΠΡΟΑΚΡΟΑΣΗ" },
            { "STOP MONITOR", "ΣΤΟΠ ΠΡΟΑΚΡ." },
            { "AUDIO SETTINGS", "ΡΥΘΜ. ΗΧΟΥ" },
            { "AUTO RELIEF 28", "ΑΥΤΟΜΑΤΟ 28" },
            { "AUTO RELIEF 28 ON", "ΑΥΤΟΜΑΤΟ 28 ON" },
            { "MANUAL", "ΧΕΙΡΟΚΙΝΗΤΟ" },
            { "BROADCAST", "ΑΝΑΜΕΤΑΔΟΣΗ" },
            { "REMOVE QUEUE", "ΚΑΘΑΡ. ΟΥΡΑΣ" },
            { "COMMERCIAL", "ΔΙΑΦΗΜΙΣΕΙΣ" },
            { "SETTINGS", "ΡΥΘΜΙΣΕΙΣ" },
            { "NEXT / MIX", "ΕΠΟΜΕΝΟ / ΜΙΞΗ" },
            { "EXIT / LOG OUT", "ΕΞΟΔΟΣ / LOG OUT" },
            { "LOAD LOGO", "ΦΟΡΤΩΣΗ LOGO" },
            { "CLEAR LOGO", "ΚΑΘΑΡ. LOGO" },
            { "FIND MY PC ID", "ΒΡΕΣ PC ID" },
            { "INSERT LICENSE KEY", "ΒΑΛΕ ΑΔΕΙΑ" },
            { "PLAY NOW", "PLAY NOW" },
            { "REPLACE", "ΑΝΤΙΚΑΤΑΣΤΑΣΗ" },
            { "DELETE SPOT FILE", "ΔΙΑΓΡΑΦΗ ΣΠΟΤ" },
            { "NEW / CLEAR", "ΝΕΟ / ΚΑΘΑΡΙΣΜΟΣ" },
            { "DELETE SELECTED", "ΔΙΑΓΡ. ΕΠΙΛΕΓΜ." }
        };
        /// <summary>
        /// Remembered per control instance on first visit; entries are never removed, so these
        /// dictionaries keep every visited button reachable.
        /// </summary>
        private static readonly Dictionary<Control, string> OriginalButtonText = new Dictionary<Control, string>();
        private static readonly Dictionary<Control, Font> OriginalButtonFont = new Dictionary<Control, Font>();

        /// <summary>
        /// Any value is allowed, and null or unknown values read as English through
        /// NormalizeLanguage.
        /// </summary>
        public static string CurrentLanguage { get; set; }

        public static string NormalizeLanguage(string value)
        {
            // Example: " gr " trims and upper-cases to "GR" and gives "EL"; "fr" or blank gives
            // "EN".
            string normalized = string.IsNullOrWhiteSpace(value) ? LanguageEnglish : value.Trim().ToUpperInvariant();
            return normalized == "GREEK" || normalized == "GR" || normalized == LanguageGreek ? LanguageGreek : LanguageEnglish;
        }

        public static string DisplayName(string language)
        {
            return NormalizeLanguage(language) == LanguageGreek ? "GREEK - Greek buttons" : "ENGLISH - English buttons";
        }

        /// <summary>
        /// Matching is against the whole caption, so "PLAY " with a trailing space is not
        /// translated. A null caption returns an empty string.
        /// </summary>
        public static string ButtonText(string englishText)
        {
            string source = englishText ?? string.Empty;
            if (NormalizeLanguage(CurrentLanguage) != LanguageGreek) return source;
            string translated;
            return GreekButtons.TryGetValue(source, out translated) ? translated : source;
        }

        /// <summary>
        /// The stored original is the English key, so a button already showing Greek is never
        /// looked up again under its Greek text. Non-button containers are not changed, only
        /// descended into.
        /// </summary>
        public static void ApplyButtons(Control root)
        {
            if (root == null) return;
            ButtonBase button = root as ButtonBase;
            if (button != null)
            {
                string original;
                if (!OriginalButtonText.TryGetValue(button, out original))
                {
                    original = button.Text ?? string.Empty;
                    OriginalButtonText[button] = original;
                    OriginalButtonFont[button] = button.Font;
                }
                button.Text = ButtonText(original);
                FitButtonText(button);
            }
            // Children are handled after their parent, reaching buttons nested at any depth.
            foreach (Control child in root.Controls) ApplyButtons(child);
        }

        /// <summary>
        /// Does nothing for a button ApplyButtons has not recorded, because no original font is
        /// known for it.
        /// </summary>
        private static void FitButtonText(ButtonBase button)
        {
            if (button == null) return;
            Font originalFont;
            if (!OriginalButtonFont.TryGetValue(button, out originalFont) || originalFont == null) return;
            if (NormalizeLanguage(CurrentLanguage) != LanguageGreek)
            {
                button.Font = originalFont;
                return;
            }
            // Caps Greek captions at 7.2 pt: a 9 pt original becomes 7.2 pt, while a 6 pt original
            // stays 6 pt. Family and style are kept.
            float greekSize = Math.Min(originalFont.Size, 7.2f);
            // A new Font is made on every Greek pass, and the one it replaces is disposed unless it
            // is the original.
            Font previousFont = button.Font;
            button.Font = new Font(originalFont.FontFamily, greekSize, originalFont.Style);
            if (previousFont != originalFont) previousFont.Dispose();
        }
    }
}

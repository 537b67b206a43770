using System;
using System.Globalization;

namespace Obdara
{
    /// <summary>Mise en forme des tailles, dates et durées affichées.</summary>
    static class Fmt
    {
        private static CultureInfo Culture => CultureInfo.GetCultureInfo(Lang.En ? "en-US" : "fr-FR");

        /// <summary>En pas de 1024 : « 1,5 Mo » en français, « 1.5 MB » en anglais.</summary>
        public static string Size(long bytes)
        {
            string[] units = Lang.En ? new[] { "B", "KB", "MB", "GB" } : new[] { "o", "Ko", "Mo", "Go" };
            double v = bytes;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 ? "0" : "0.#", Culture) + " " + units[u];
        }

        public static string Date(DateTime time) => time.ToString(Lang.En ? "yyyy-MM-dd HH:mm" : "dd/MM/yyyy HH:mm", Culture);

        /// <summary>« m:ss », ou « h:mm:ss » à partir d'une heure.</summary>
        public static string Duration(TimeSpan span) =>
            span.TotalHours >= 1 ? (int)span.TotalHours + span.ToString(@"\:mm\:ss") : span.ToString(@"m\:ss");
    }
}

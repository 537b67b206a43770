namespace Obdara
{
    /// <summary>Langue de l'interface : français par défaut, anglais avec le réglage English.</summary>
    static class Lang
    {
        public static bool En;

        public static string T(string fr, string en) => En ? en : fr;
    }
}

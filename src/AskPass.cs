using System;
using System.Text.RegularExpressions;

namespace Obdara
{
    /// <summary>Programme SSH_ASKPASS d'OpenSSH (OBDARA_ASKPASS=1) : écrit la réponse sur la
    /// sortie standard et rend 0, ou rend 1 si l'utilisateur annule.</summary>
    static class AskPass
    {
        /// <summary>Mot de passe transmis par le client qui a lancé OpenSSH.</summary>
        public const string PasswordVariable = "OBDARA_PASSWORD";

        public static int Run(string prompt)
        {
            // Seules les questions de secret reçoivent le mot de passe transmis : pas « yes/no »
            bool secret = Regex.IsMatch(prompt, "password|passphrase", RegexOptions.IgnoreCase);
            var answer = (secret ? Environment.GetEnvironmentVariable(PasswordVariable) : null)
                ?? Prompt.Ask(null, prompt, "", secret);
            if (answer == null) return 1;
            Console.Out.Write(answer + "\n");
            Console.Out.Flush();
            return 0;
        }
    }
}

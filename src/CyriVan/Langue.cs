using System;

namespace CyriVan
{
    // Utilitaire de langue : retourne le texte français si la langue du jeu est le français,
    // sinon la version anglaise.
    internal static class Langue
    {
        // Vrai si la langue sélectionnée du jeu est le français.
        internal static bool Francais
        {
            get
            {
                // Any exception while reading the selected language yields false, so callers fall
                // back to English; the property is read again on every call, so a language change
                // applies to the next text requested.
                try { return Localization.instance.GetSelectedLanguage() == "French"; }
                catch (Exception) { return false; }
            }
        }

        // Retourne la chaîne appropriée selon la langue.
        internal static string T(string francais, string anglais)
        {
            return Francais ? francais : anglais;
        }

        // Construit le texte d'un réglage en anglais puis ajoute le français en
        // dessous (préfixé par « FR : ») pour que les deux langues soient visibles.
        internal static string Reglage(string anglais, string francais)
        {
            // The order is fixed: English first, then a newline and "FR : " with the French text,
            // whatever the game language.
            return anglais + "\nFR : " + francais;
        }
    }
}

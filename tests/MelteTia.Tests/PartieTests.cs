/*
 * Runs the launcher as a separate process for each game scenario. Each test builds its own game
 * folder holding the launcher's plug-ins, starts the launcher on it, types console lines into it
 * and then asserts on everything the launcher printed. Dossier prepares the folder, Jouer plays
 * one session and returns its output, and Reglages reads the configuration file left in that
 * folder, so a test can call Jouer twice on one folder to see settings carry over. Game time moves
 * only through wait lines, so where those lines sit between offerings decides what each test sees.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MelteTia.Tests
{
    // Une tâche du mod par test, jouée comme un joueur : le jeu est lancé, on lui tape des lignes.
    public class PartieTests
    {
        /// <summary>
        /// The altar positions asserted below, (500, 0, 0) and (2500, 0, 0), follow the launcher's
        /// x = 1000·i + 500 for ring i.
        /// </summary>
        private const string Offrande = "offer meadows BlightedEmber";

        // Le lanceur bâti à côté des tests, dans la même configuration.
        private static readonly string lanceur = AppContext.BaseDirectory.Replace(Path.Combine("tests", "MelteTia.Tests"), Path.Combine("stubs", "Lanceur"));

        // Un dossier de jeu à lui, avec les plug-ins du lanceur, BlightedWorldHeart ou non.
        private static string Dossier(bool avecBlightedWorldHeart = true)
        {
            // Each call makes a new, uniquely named temporary folder, so every test starts with no
            // configuration file and settings cannot pass from one test to another.
            string jeu = Directory.CreateTempSubdirectory("coeur").FullName;
            string plugins = Directory.CreateDirectory(Path.Combine(jeu, "BepInEx", "plugins")).FullName;
            // Every file in the launcher's plug-in folder is copied, and only BlightedHeart.dll is
            // left out when asked.
            foreach (string dll in Directory.GetFiles(Path.Combine(lanceur, "BepInEx", "plugins")))
                if (avecBlightedWorldHeart || Path.GetFileName(dll) != "BlightedHeart.dll")
                    File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
            return jeu;
        }

        private static string Jouer(string jeu, params string[] lignes)
        {
            var demarrage = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            demarrage.ArgumentList.Add(Path.Combine(lanceur, "Lanceur.dll"));
            demarrage.ArgumentList.Add(jeu);
            using Process partie = Process.Start(demarrage);
            // Every line ends with a newline, the last one included, so the launcher's ReadLine
            // returns each one as a full line.
            partie.StandardInput.Write(string.Join("\n", lignes) + "\n");
            // Closing input makes the launcher's ReadLine return null, which ends its loop and
            // lets the process exit; without this, ReadToEnd would wait forever.
            partie.StandardInput.Close();
            // Output is read to its end before WaitForExit, so a child blocked on a full output
            // pipe cannot hang the test.
            string sortie = partie.StandardOutput.ReadToEnd();
            partie.WaitForExit();
            return sortie;
        }

        /// <summary>
        /// The launcher sets BepInEx's config path to BepInEx/config under the game folder, so the
        /// file is read from there.
        /// </summary>
        private static string Reglages(string jeu) { return File.ReadAllText(Path.Combine(jeu, "BepInEx", "config", "cyrivan.coeur.cfg")); }

        /// <summary>
        /// Escaping makes the parentheses and dots in the text match literally, and matches are
        /// counted without overlap.
        /// </summary>
        private static int Fois(string sortie, string texte) { return Regex.Matches(sortie, Regex.Escape(texte)).Count; }

        [Fact]
        public void LeJeuChargeLeModQuiPoseSesSeptGreffes()
        {
            string jeu = Dossier();
            // The coeur line prints the status in both languages: seven patches are expected, all
            // applied, with the fix on by default.
            string sortie = Jouer(jeu, "coeur");
            Assert.Contains("Greffes : 7 posée(s) sur 7. Actif : oui.", sortie);
            Assert.Contains("CyriVan Coeur 1.0.1: on, 7 of 7 patch(es) applied.", sortie);
            // A setting's description gives the English text, then a line starting with FR, which
            // is the shape Langue.Reglage builds.
            Assert.Contains("## true: the fix works.", Reglages(jeu));
            Assert.Contains("## FR : true : le correctif agit.", Reglages(jeu));
            Assert.Contains("Actif = true", Reglages(jeu));
        }

        [Fact]
        public void SansBlightedWorldHeartLeModNeFaitRien()
        {
            // The second coeur, after the switch of language, shows the status in French. The
            // offering still passes because the launcher treats a prefix method it cannot find as
            // letting the altar proceed.
            string sortie = Jouer(Dossier(false), "coeur", "language French", "coeur", "wait 1", Offrande);
            Assert.Contains("[Error: CyriVan Coeur] BlightedWorldHeart absent : ce correctif ne connaît que la 1.1.2. Aucune greffe posée", sortie);
            Assert.Contains("DOES NOTHING: BlightedWorldHeart missing", sortie);
            Assert.Contains("NE FAIT RIEN : BlightedWorldHeart absent", sortie);
            Assert.DoesNotContain("Greffe posée", sortie);
            Assert.DoesNotContain("écoute posée", sortie);
            Assert.Contains("BlightedEmber offert, l'autel suit son cours.", sortie);
        }

        [Fact]
        public void ChaqueSessionReseauEstEcouteeUneFois()
        {
            // Two waits on the first session must add only one listener. Reload creates a new
            // ZRoutedRpc, so exactly one more is expected, two in all.
            string sortie = Jouer(Dossier(), "wait 1", "wait 1", "reload", "wait 1");
            Assert.Equal(2, Fois(sortie, "Annonce des éveils : écoute posée sur cette session réseau."));
        }

        [Fact]
        public void LEveilNoteLeBiomeEtUnRaid()
        {
            // Six seconds after the offering the heart has awoken, 10 units from the altar at x =
            // 500.
            string sortie = Jouer(Dossier(), "wait 1", Offrande, "wait 6", "coeur");
            Assert.Contains("Heart at (510, 0, 0): biome Meadows (stored: Meadows, raid numbered)", sortie);
        }

        [Fact]
        public void ApresUnRechargementLeCoeurReprendBiomeSousBossEtVague()
        {
            // Reload rebuilds every object from its ZDO, and the second subboss 1 must not summon
            // again, so its message appears exactly once.
            string sortie = Jouer(Dossier(), "wait 1", Offrande, "wait 36", "subboss 1", "reload", "wait 1", "coeur", "subboss 1");
            Assert.Contains("Cœur repris : biome Meadows (noté à son éveil), vie 5000 sur 5000.", sortie);
            Assert.Contains("Cœur pris en charge : 3 ennemi(s) de la vague en cours retrouvé(s).", sortie);
            Assert.Contains("biome Meadows (stored: Meadows, raid numbered), health 5000, owned by me, sub-bosses summoned 1-, tracked enemies 3", sortie);
            Assert.Equal(1, Fois(sortie, "Sub-boss 1 summoned"));
        }

        [Fact]
        public void UnCoeurEveilleSansLeCorrectifEstReprisAuBiomeDeSonLieu()
        {
            // The heart awakens while the fix is off, so no biome is stored and the raid has no
            // number; after coeur on, the reload must take the biome from where the heart stands.
            string sortie = Jouer(Dossier(), "coeur off", "wait 1", Offrande, "wait 36", "coeur", "coeur on", "reload", "wait 1");
            Assert.Contains("biome Meadows (stored: None, raid WITHOUT number)", sortie);
            Assert.Contains("Cœur repris : biome Meadows (lu à l'endroit : éveillé avant ce correctif)", sortie);
            Assert.DoesNotContain("retrouvé(s)", sortie);
        }

        [Fact]
        public void LesPersonnagesRefaitsGardentLeurEtatDeSousBossOuDeVague()
        {
            // Sub-bosses are summoned at three times their prefab health. The Troll goes from 600
            // to 1800 and a hit of 1500 leaves it at 300, so after the reload, where it comes back
            // with 600, its lost health is not restored. The untouched Abomination goes back from
            // 800 to 2400.
            string sortie = Jouer(Dossier(), "wait 1", Offrande, "wait 36", "subboss 1", "subboss 2", "hit Troll 1500", "reload", "list");
            Assert.Contains("Sous-boss Troll : vie NON rendue (vie 300 sur 600, notée 1800, de base 600)", sortie);
            Assert.Contains("Sous-boss Abomination : vie rendue, 800 -> 2400.", sortie);
            // The trailing newline marks the end of the component list, so any further component
            // after the last one named would make the match fail.
            Assert.Contains("Troll(Clone) en (510, 0, -10), taille 1.5, vie 300 sur 600 : Transform, ZNetView, Character, BlightedSubBoss\n", sortie);
            Assert.Contains("Abomination(Clone) en (510, 0, -20), taille 2, vie 2400 sur 2400 : Transform, ZNetView, Character, BlightedSubBoss\n", sortie);
            // The three wave enemies at 40 of 40 come back without the sub-boss component.
            Assert.Equal(3, Fois(sortie, "vie 40 sur 40 : Transform, ZNetView, Character\n"));
        }

        [Fact]
        public void LAutelRefuseUnSecondEveil()
        {
            // The second offering comes before any time has passed and meets an awakening in
            // progress. After six seconds the heart exists, so the third offering is refused
            // because of the nearby heart, and the fourth gets the same refusal in French. Wood
            // passes, and the Swamp altar awakens a second heart, which gives two awakening
            // messages.
            string sortie = Jouer(Dossier(), "wait 1", Offrande, Offrande, "wait 6", Offrande, "language French", Offrande,
                                  "offer meadows Wood", "offer swamp BlightedEmber");
            Assert.Contains("[Center] The Blighted Heart is already awakening", sortie);
            Assert.Contains("[Center] A Blighted Heart already beats near this altar", sortie);
            Assert.Contains("[Center] Un Cœur maudit bat déjà près de cet autel", sortie);
            Assert.Contains("Autel de Meadows : Wood offert, l'autel suit son cours.", sortie);
            Assert.Equal(2, Fois(sortie, "A Blighted Heart awakens at the altar."));
        }

        [Fact]
        public void LEveilEstAnnonceATousOuNoteIciHorsSession()
        {
            string sortie = Jouer(Dossier(), Offrande, Offrande, "wait 1", "offer swamp BlightedEmber");
            // No wait has run yet, so game time has not moved and the refusal reports 0 s. The
            // first awakening is not reported as announced at (500, 0, 0), while the Swamp one,
            // which comes after a wait, is announced at (2500, 0, 0).
            Assert.Contains("Offrande refusée à l'autel : éveil lancé il y a 0 s.", sortie);
            Assert.DoesNotContain("Éveil annoncé à l'autel en (500, 0, 0)", sortie);
            Assert.Contains("Éveil annoncé à l'autel en (2500, 0, 0) par ce jeu.", sortie);
        }

        [Fact]
        public void LaCommandeCoeurCoupeEtRallumeLeCorrectif()
        {
            string jeu = Dossier();
            // An unknown argument prints only the usage. coeur off is saved to the configuration,
            // so a second run on the same folder starts inactive, and coeur on then saves true
            // again.
            string sortie = Jouer(jeu, "coeur off", "coeur vite", "language French", "coeur");
            Assert.Contains("CyriVan Coeur 1.0.1: off, 7 of 7 patch(es) applied.", sortie);
            Assert.Contains("coeur: \"vite\" does not exist. Type coeur, coeur on or coeur off.", sortie);
            Assert.Contains("CyriVan Coeur 1.0.1 : coupé, 7 greffe(s) posée(s) sur 7.", sortie);
            Assert.Contains("Actif = false", Reglages(jeu));
            Assert.Contains("Actif : non.", Jouer(jeu, "coeur on"));
            Assert.Contains("Actif = true", Reglages(jeu));
        }
    }
}

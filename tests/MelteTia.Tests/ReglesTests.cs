/*
 * Checks the mod's decision rules in Regles, and Langue's two-language setting text, by calling
 * them directly with tables of inputs and without starting the launcher.
 */
using CyriVan;
using MelteTia;
using Xunit;

namespace MelteTia.Tests
{
    public class ReglesTests
    {
        [Theory]
        [InlineData("1.1.2", true)]
        [InlineData("1.1.3", false)]
        public void SeuleLaVersionViseeEstConnue(string version, bool connue)
        {
            // Only 1.1.2 counts as known; 1.1.3 does not.
            Assert.Equal(connue, Regles.VersionConnue(version));
        }

        [Theory]
        [InlineData(true, 0, true)]
        [InlineData(true, 1, false)]
        [InlineData(false, 0, false)]
        public void OnNeReprendQuUnCoeurSansBiomeQuandLeCorrectifEstActif(bool actif, int biome, bool reprendre)
        {
            // A heart is resumed only when the fix is active and its stored biome is 0.
            Assert.Equal(reprendre, Regles.DoitReprendre(actif, biome));
        }

        [Theory]
        [InlineData(7, 0, 7)]
        [InlineData(0, 0, 1)]
        [InlineData(0, -42, -42)]
        public void UnNumeroDeRaidEstGardeEtJamaisNul(int existant, int tirage, int numero)
        {
            // Only zero is replaced: an existing number is kept, a zero draw becomes 1, and a
            // negative draw such as -42 is kept as it is.
            Assert.Equal(numero, Regles.NumeroDeRaid(existant, tirage));
        }

        [Theory]
        [InlineData(2f, 2f, true)]
        [InlineData(3f, 0f, false)]
        public void DeuxEveilsADeMoinsDeTroisUnitesSontLeMemeAutel(float dx, float dz, bool meme)
        {
            // The first row is about 2.83 units away (√8) and the second exactly 3 away, so the
            // bound is strict.
            Assert.Equal(meme, Regles.MemeAutel(100f + dx, 50f + dz, 100f, 50f));
        }

        [Theory]
        [InlineData(0f, 300f, 300f, 300f, Regles.Vie.RienAFaire)]
        [InlineData(500f, 500f, 300f, 500f, Regles.Vie.RienAFaire)]
        [InlineData(500f, 300f, 300f, 300f, Regles.Vie.Rendre)]
        [InlineData(500f, 300f, 300f, 299f, Regles.Vie.NonRendue)]
        [InlineData(500f, 400f, 300f, 400f, Regles.Vie.NonRendue)]
        public void LaVieDuSousBossNEstRendueQuAUnSousBossIntactRevenuASaBase(float notee, float max, float deBase, float vie, Regles.Vie attendu)
        {
            // When the noted health is zero, or the maximum already equals it, there is nothing to
            // do. Health is restored only when the maximum is back at its base and health equals
            // that base, so 299 of 300, or a maximum of 400 over a base of 300, is not restored.
            Assert.Equal(attendu, Regles.VieDuSousBoss(notee, max, deBase, vie));
        }

        [Theory]
        [InlineData(8, 1, 2, 8)]
        [InlineData(0, 1, 2, 1)]
        [InlineData(0, 0, 2, 2)]
        public void LeBiomeCourantPasseAvantLeNoteQuiPasseAvantCeluiDuLieu(int courant, int note, int ici, int rendu)
        {
            // A non-zero current biome wins; at zero the noted biome is used, and if that is zero
            // too, the biome of the place is used.
            Assert.Equal(rendu, Regles.BiomeARendre(courant, note, ici));
        }

        [Theory]
        [InlineData(true, double.PositiveInfinity, true)]
        [InlineData(false, 14.9, true)]
        [InlineData(false, 15.0, false)]
        public void UnAutelEstOccupeParUnCoeurProcheOuUnEveilRecent(bool coeurProche, double depuis, bool occupe)
        {
            // A nearby heart occupies the altar whatever the time. Otherwise the altar is occupied
            // only by an awakening under 15 s ago, and exactly 15.0 no longer counts.
            Assert.Equal(occupe, Regles.AutelOccupe(coeurProche, depuis));
        }

        [Fact]
        public void UnReglageDitLAnglaisPuisLeFrancais()
        {
            // The English text comes first, then a newline, then the French text after an FR
            // prefix.
            Assert.Equal("on\nFR : actif", Langue.Reglage("on", "actif"));
        }
    }
}

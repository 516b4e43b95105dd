/*
 * Stateless decision rules: each method takes plain numbers or flags and returns a verdict, so
 * callers read the values, pass them in and act on the result.
 */
using System;

namespace MelteTia
{
	public static class Regles
	{
		public const string VersionVisee = "1.1.2";

		public const string CleBiome = "cyrivan_coeur_biome";
		public const string CleRaid = "cyrivan_coeur_raid";
		public const string CleVague = "cyrivan_coeur_vague";
		public const string CleSousBoss = "cyrivan_coeur_sousboss";
		public const string CleTaille = "cyrivan_coeur_taille";
		public const string CleVie = "cyrivan_coeur_vie";

		public const float RayonDeLAutel = 60f;

		// Deux eveils trop rapproches sont ignores.
		public const float SecondesEntreDeuxEveils = 15f;

		// Deux reveils du meme autel ne comptent qu'un seul record de vagues.
		public const float RayonDUnAutel = 3f;

		public enum Vie
		{
			RienAFaire,
			Rendre,
			NonRendue
		}

		/// <summary>Version de BlightedWorldHeart que ces regles visent.</summary>
		public static bool VersionConnue(string version)
		{
			return version == VersionVisee;
		}

		public static bool DoitReprendre(bool actif, int biomeCourant)
		{
			return actif && biomeCourant == 0;
		}

		/// <summary>Numero de raid du biome. Il n'est jamais renumerote.</summary>
		public static int NumeroDeRaid(int existant, int tirage)
		{
			if (existant != 0) return existant;
			// Never returns zero: (0, 0) gives 1, (5, 9) gives 5.
			return tirage == 0 ? 1 : tirage;
		}

		public static bool MemeAutel(float ax, float az, float bx, float bz)
		{
			float dx = ax - bx;
			float dz = az - bz;
			// Compares squared distances: offsets 2 and 2 give 8, under 9, so same altar.
			return dx * dx + dz * dz < RayonDUnAutel * RayonDUnAutel;
		}

		public static Vie VieDuSousBoss(float notee, float maxActuelle, float maxDeBase, float vie)
		{
			if (notee <= 0f || maxActuelle == notee)
				return Vie.RienAFaire;

			// Restores only if max is back to base within 0.01 and health reaches the smaller of
			// max and noted: noted 500, max 400 equal to base, health 400 gives Rendre.
			if (Math.Abs(maxActuelle - maxDeBase) < 0.01f
				&& vie >= Math.Min(maxActuelle, notee))
				return Vie.Rendre;

			return Vie.NonRendue;
		}

		public static int BiomeARendre(int courant, int note, int ici)
		{
			if (courant != 0) return courant;
			// Keeps a nonzero current biome, else the noted one, else ici.
			return note == 0 ? ici : note;
		}

		public static bool AutelOccupe(bool coeurProche, double secondesDepuisLeDernierEveil)
		{
			return coeurProche || secondesDepuisLeDernierEveil < SecondesEntreDeuxEveils;
		}
	}
}

/*
 * Produces ids of one letter plus a two- or three-digit number, such as "k317", reproducible from
 * the same seed, and a match key that keeps only letters and digits and lowercases them.
 */
using System.Text;

namespace Operator.Cassette
{
    /// <summary>
    /// Short label-like cassette ids, derived deterministically from a seed,
    /// and the normalized keys used to match them.
    /// </summary>
    internal static class CassetteIdGenerator
    {
        private static readonly char[] LabelLetters =
            { 'v', 'd', 't', 'c', 'm', 'r', 'b', 'k', 'n', 'p', 's', 'w' };

        public static string ToMatchKey(string id)
        {
            if (string.IsNullOrEmpty(id))
                return string.Empty;

            var sb = new StringBuilder(id.Length);
            foreach (char c in id)
            {
                // For example "K-317" and "k 317" both reduce to "k317".
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }

            return sb.ToString();
        }

        public static string GenerateId(string seed)
        {
            // Without a seed a fresh Guid is used, so the id is random rather than reproducible.
            if (string.IsNullOrEmpty(seed))
                seed = System.Guid.NewGuid().ToString();

            int hash = StableHash(seed);
            System.Random r = new System.Random(hash);

            char letter = LabelLetters[r.Next(LabelLetters.Length)];
            int digits = 2 + r.Next(2); // 2 or 3 digit number
            // With digits 2 the range is 10–99; with digits 3 it is 100–999, since Next excludes
            // max.
            int max = (int)System.Math.Pow(10, digits);
            int min = max / 10;
            int number = r.Next(min, max);

            return letter + number.ToString();
        }

        private static int StableHash(string s)
        {
            // FNV-1a style hash over chars; unchecked lets the multiply wrap instead of throwing.
            unchecked
            {
                const int fnvPrime = 16777619;
                int hash = (int)2166136261;
                foreach (char c in s)
                    hash = (hash ^ c) * fnvPrime;
                return hash;
            }
        }
    }
}

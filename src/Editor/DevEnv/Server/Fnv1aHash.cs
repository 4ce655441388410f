/*
 * Computes the 32-bit FNV-1a hash of a string, one UTF-16 character per step.
 */
namespace App
{
    sealed class Fnv1aHash
    {
        static internal uint ComputeHash(string s)
        {
            uint hash = 0;
            // A null string hashes to 0, and an empty string returns the offset basis 2166136261
            // unchanged.
            if (s != null)
            {
                hash = 2166136261;
                for (int index = 0; index < s.Length; ++index)
                {
                    hash = ((uint)s[index] ^ hash) * 16777619u;
                }
            }
            return hash;
        }
    }
}

/*
 * Produces a random 32-bit identifier from the cryptographic generator that differs from the
 * current one.
 */
using System.Security.Cryptography;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class GardadexPatternId
{
    internal static int NextDifferentFrom(int current)
    {
        int next;
        do
        {
            byte[] bytes = new byte[sizeof(int)];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            next = BitConverter.ToInt32(bytes, 0);
        }
        while (next == current || next == int.MaxValue);
        return next;
    }
}

/*
 * Derives one Guid from a set of holder Guids, or null for none. The input is sorted in place
 * first, so the result does not depend on the order of the holders, and one holder yields itself.
 * Each later holder is rotated by its index modulo 16 and XORed into a running 16-byte buffer. An
 * 8-byte hash of that buffer is then XORed back at the same rotation, wrapping past byte 15.
 */
namespace Cyriren.SearchEngine.Internals;

internal static class ProfileHelper
{
    public static Guid? GetProfileId(Guid[]? holders)
    {
        if (holders == null || holders.Length == 0)
            return null;

        Array.Sort(holders);

        var result = holders[0].ToByteArray();
        for (int i = 1; i < holders.Length; i++)
        {
            var shift = i % 16;
            var buffer = holders[i].ToByteArray();
            for (int j = 0; j < buffer.Length; j++)
            {
                var k = j + shift;
                if (k > 15)
                    k -= 16;
                result[j] = (byte)(result[j] ^ buffer[k]);
            }

            var hash = GetHash(result);
            for (int j = 0; j < hash.Length; j++)
            {
                var k = j + shift;
                if (k > 15)
                    k -= 16;
                result[k] = (byte)(result[k] ^ hash[j]);
            }
        }

        return new Guid(result);
    }

    private static byte[] GetHash(byte[] bytes)
    {
        // Arithmetic on ulong wraps modulo 2^64 in the default unchecked context. BitConverter
        // returns the eight bytes in the platform's byte order.
        const ulong multiplier = 307445734568258799;
        ulong hash = 307445734568258791;
        for (int i = 0; i < bytes.Length; i++)
        {
            hash += bytes[i];
            hash *= multiplier;
        }

        return BitConverter.GetBytes(hash);
    }
}

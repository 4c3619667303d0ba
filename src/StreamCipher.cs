/// <summary>
/// Transforms data in place with a keystream from a linear congruential generator seeded by key
/// bytes 0 and 2 and the length; each byte also mixes key byte 1 and the previous input byte, and
/// the same array is returned.
/// </summary>
internal static class StreamCipher
{
    public static byte[] ApplyKeystream(byte[] key, byte[] data)
    {
        byte num = key[1];
        int length = (int)data.Length;
        byte previous = (byte)(length + 11 ^ num + 7);
        uint state = (key[0] | (uint)key[2] << 8) + ((uint)previous << 3);
        ushort bits = 0;
        for (int i = 0; i < length; i++)
        {
            if ((i & 1) == 0)
            {
                state = state * 214013 + 2531011;
                bits = (ushort)(state >> 16);
            }
            byte keyByte = (byte)bits;
            bits = (ushort)(bits >> 8);
            byte current = data[i];
            data[i] = (byte)(current ^ num ^ (byte)(previous + 3) ^ keyByte);
            previous = current;
        }
        return data;
    }
}

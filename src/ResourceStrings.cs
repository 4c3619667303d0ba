/*
 * Serves strings by numeric id from an embedded manifest resource and caches each decoded string
 * in an open-addressing table under a lock. The static constructor classifies the frame that
 * triggered it into callerTrust and folds an adjustment into callerSeed; the first LookupString
 * opens the resource, reads the key header, and combines callerSeed with
 * IntegrityCheck.ComputeHash into stringMask. Each id becomes a stream position. The entry there
 * is deciphered by StreamCipher, may be xored with the public key token, may be decompressed, and
 * is decoded either as single bytes or as UTF-16. An entry can redirect to another id, which sends
 * the lookup loop round again.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static partial class ResourceStrings
{
    /// <summary>
    /// Key token of the executing assembly, or null for an unsigned one; it is cleared along with
    /// the reader once the cache reaches a set count.
    /// </summary>
    static byte[] publicKeyToken;

    /// <summary>
    /// Read from the header when its first field deciphers to zero; -1 means each entry carries its
    /// own key length.
    /// </summary>
    static short fixedKeyLength;

    static CallerTrust callerTrust;

    static BinaryStreamReader reader;

    /// <summary>
    /// When the header supplies this key, every entry uses it and fixedKeyLength is not consulted.
    /// </summary>
    static byte[] sharedKey;

    /// <summary>
    /// The mask from initialization; later lookups reuse it, and per-entry keys are xored with its
    /// bytes.
    /// </summary>
    static int stringMask;

    static IntStringTable cache;

    /// <summary>
    /// Accumulates the caller-dependent adjustment from the static constructor; LookupString reads
    /// it into the mask once and then resets it to zero.
    /// </summary>
    static int callerSeed;

    /// <summary>
    /// Built from caller checks during initialization; comparisons on it choose the fixed fallback
    /// string, the token xor, narrow decoding and the numeric replacement.
    /// </summary>
    static int state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ResourceStrings()
    {
        int skip;
        StackFrame frame;
        MethodBase method;
        Type callerType;
        StackTrace trace;
        int salt;
        int seed = 1352417508;
        salt = 1912812400 ^ seed;
        cache = new IntStringTable(771542680 - seed + salt);
        // StackTrace(1, false) skips this constructor's own frame, so after skip drops to zero,
        // GetFrame(0) is the method whose access started type initialization; skip stays zero in
        // the adjustments below.
        skip = 1;
        trace = new StackTrace(skip, false);
        skip--;
        frame = trace.GetFrame(skip);
        int adjustment = -~~-~-~-(-~~(-1427367274 + seed - salt)) ^ -~~-(-~~-(-~~(457338732 - seed + salt)));
        method = (object)frame == null ? null : frame.GetMethod();
        if ((object)frame != null)
        {
            adjustment ^= ~-(-~~-(-~-~~(2134717104 + seed ^ salt)));
        }
        callerType = (object)method == null ? null : method.DeclaringType;
        // Exactly one branch runs, for a frame declared by RuntimeMethodHandle, a missing type, a
        // type from another assembly, or a type from this one; each ORs in its CallerTrust flag
        // and xors its own value into adjustment.
        if ((object)callerType == (object)typeof(RuntimeMethodHandle))
        {
            adjustment ^= (seed ^ 1912813151) - salt + skip;
            callerTrust = CallerTrust.Reflection | callerTrust;
        }
        else if ((object)callerType == (object)null)
        {
            adjustment ^= -~-~-~~-~(771513795 - seed ^ salt);
            callerTrust = CallerTrust.Unknown | callerTrust;
        }
        else if ((object)callerType.Assembly != (object)typeof(ResourceStrings).Assembly)
        {
            callerTrust = CallerTrust.Foreign | callerTrust;
            adjustment ^= (seed ^ 1477885873) + salt;
        }
        else
        {
            callerTrust = CallerTrust.Own | callerTrust;
            adjustment ^= -~~-~-(-~-~~(seed + -771566388 - salt)) - skip;
        }
        // LookupString consumes this value when it first opens the resource and then zeroes it.
        callerSeed = callerSeed + adjustment;
    }

    /// <summary>
    /// Expands an LZ-style stream until output is full: a flag byte comes before every eight items,
    /// a clear bit copies one literal byte, and a set bit reads a two-byte back-reference.
    /// </summary>
    static void Decompress(byte[] input, int offset, byte[] output)
    {
        int written = 0;
        int flagBits = 0;
        // Starting at 128 makes the first shift reach 256, so the first flag byte is read before
        // any item.
        int bit = 128;
        int length = (int)output.Length;
        while (written < length)
        {
            if ((bit = bit << 1) == 256)
            {
                bit = 1;
                flagBits = input[offset++];
            }
            if ((flagBits & bit) == 0)
            {
                output[written++] = input[offset++];
            }
            else
            {
                // Count is the first byte's top six bits plus 3, giving 3 to 66, and distance is
                // the low ten bits of both bytes; bytes 0x0D 0x02 give count 6 and distance 258.
                int count = (input[offset] >> 2) + 3;
                int distance = (input[offset] << 8 | input[offset + 1]) & 1023;
                offset = offset + 2;
                int source = written - distance;
                // A distance that reaches before the start of output ends decoding early and
                // leaves the remaining output bytes untouched.
                if (source >= 0)
                {
                    // Copying one byte at a time lets a copy overlap its own output: distance 1
                    // with count 5 repeats the last byte five times; a copy also stops at the end
                    // of output.
                    while ((count = count - 1) >= 0 && written < length)
                    {
                        output[written++] = output[source++];
                    }
                }
                else
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// NoInlining keeps GetCallingAssembly and the stack frames read below tied to this method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string LookupString(int id)
    {
        string str;
        int mask;
        Assembly calling;
        Assembly executing;
        int part;
        AssemblyName name;
        StackFrame frame;
        StackTrace trace;
        byte[] key;
        short keyLength;
        int salt;
        Type callerType;
        int flags;
        int position;
        int seed = -573482932;
        salt = 731092907 - seed;
        // Locking on the cache serializes every lookup, including the one-time resource setup and
        // each use of the shared reader's stream position.
        Monitor.Enter((object)cache);
        try
        {
            // The loop repeats only when an entry redirects to another id; each pass first tries
            // the cache for the current id.
            while (true)
            {
                str = cache.Find(id);
                if (str != null)
                {
                    return str;
                }
                // Runs on the first lookup, and again after the reader has been closed at the
                // cache-count limit.
                if (reader == null)
                {
                    executing = Assembly.GetExecutingAssembly();
                    calling = Assembly.GetCallingAssembly();
                    state |= (-1878292051 ^ seed) - salt;
                    Assembly assembly = executing;
                    // The resource name is built two UTF-16 characters at a time from 32-bit
                    // values, some appended low half first and some high half first.
                    StringBuilder stringBuilder = new StringBuilder();
                    part = -1340786449 - seed + salt;
                    stringBuilder.Append((char)part).Append((char)(part >> 16));
                    part = (seed ^ -1340995798) - salt;
                    stringBuilder.Append((char)(part >> 16)).Append((char)part);
                    part = seed + -1880176885 ^ salt;
                    stringBuilder.Append((char)(part >> 16)).Append((char)part);
                    part = (seed ^ -1340864749) - salt;
                    stringBuilder.Append((char)(part >> 16)).Append((char)part);
                    part = -193820580 + seed + salt;
                    stringBuilder.Append((char)part).Append((char)(part >> 16));
                    part = (-1340405974 ^ seed) - salt;
                    stringBuilder.Append((char)(part >> 16)).Append((char)part);
                    part = 731084709 - seed ^ salt;
                    stringBuilder.Append((char)part);
                    Stream manifestResourceStream = assembly.GetManifestResourceStream(stringBuilder.ToString());
                    // As in the static constructor, frame 0 of a trace that skips one frame is
                    // this method's caller, and its kind is folded into state.
                    int skip = 1;
                    trace = new StackTrace(skip, false);
                    state ^= (seed ^ 1877770667) + salt | skip;
                    skip--;
                    frame = trace.GetFrame(skip);
                    MethodBase method = (object)frame == null ? null : frame.GetMethod();
                    state ^= skip + (731093035 - seed - salt);
                    callerType = (object)method == null ? null : method.DeclaringType;
                    if ((object)frame == null)
                    {
                        state ^= seed + -730873592 + salt;
                    }
                    bool flag = (object)callerType == (object)typeof(RuntimeMethodHandle);
                    state ^= (seed ^ -1877776461) - salt;
                    if (!flag)
                    {
                        flag = (object)callerType == null;
                        if (flag)
                        {
                            state ^= 731037720 - seed ^ salt;
                        }
                    }
                    // trace is never null here, so this compares flag with true: bit 5 of state
                    // flips when the caller frame is declared by RuntimeMethodHandle or has no
                    // type.
                    if (flag == !((object)trace == null))
                    {
                        state = 32 ^ state;
                    }
                    state ^= (seed ^ 1877770827) + salt | 1 + skip;
                    reader = new BinaryStreamReader(manifestResourceStream);
                    // After the xor, the header's first Int16 is the shared key length; zero means
                    // there is no shared key, and a second Int16 then gives the fixed per-entry
                    // key length.
                    short sharedKeyLength = (short)(reader.ReadInt16() ^ (short)~-(-~~-(-~~-~(1878061310 + seed - salt))));
                    if (sharedKeyLength == 0)
                    {
                        fixedKeyLength = (short)(reader.ReadInt16() ^ (short)(-~-~-~~-~(-1878055341 - seed + salt)));
                    }
                    else
                    {
                        sharedKey = reader.ReadBytes(sharedKeyLength);
                    }
                    // The public key token is taken from the executing assembly, since calling is
                    // overwritten with it here.
                    calling = executing;
                    try
                    {
                        name = calling.GetName();
                    }
                    catch
                    {
                        name = new AssemblyName(calling.FullName);
                    }
                    publicKeyToken = name.GetPublicKeyToken();
                    if (publicKeyToken != null && (int)publicKeyToken.Length == 0)
                    {
                        publicKeyToken = null;
                    }
                    // The mask combines the caller-derived callerSeed, the low 32 bits of
                    // IntegrityCheck.ComputeHash and three constants; because callerSeed is
                    // zeroed, a later reinitialization starts from the hash alone.
                    mask = callerSeed;
                    callerSeed = 0;
                    long hash = IntegrityCheck.ComputeHash();
                    mask ^= (int)hash;
                    mask ^= 972390551 + seed ^ salt;
                    mask ^= (2039746549 ^ seed) - salt;
                    mask ^= ~-(-~-~~-(-~~(-1193230264 - seed ^ salt)));
                    stringMask = mask;
                    state = state & (seed ^ 535599199) + salt ^ 731099695 - seed - salt;
                    // When callerTrust has none of the tested bits, state is overwritten with a
                    // fixed value.
                    if (((int)callerTrust & -~~-(-~-~~(1877776610 ^ seed ^ salt))) == 0)
                    {
                        state = 1878102733 + seed - salt;
                    }
                }
                else
                {
                    // Later lookups reuse the stored mask instead of recomputing it.
                    mask = stringMask;
                }
                // A matching state returns a fixed three-character string before any entry is
                // read.
                if (state == (seed ^ -1877750615 ^ salt))
                {
                    char[] fallback = new char[3];
                    fallback[0] = (char)(731092995 - seed - salt);
                    fallback[1] = '0';
                    fallback[2] = (char)(-1877776565 ^ seed ^ salt);
                    return new string(fallback);
                }
                // The id, the mask and two constants are xored into the entry's byte offset, and
                // the stream is positioned there directly.
                position = id ^ -959237330 - seed + salt ^ mask;
                position ^= seed + -1857569661 ^ salt;
                reader.GetStream().Position = (long)position;
                if (sharedKey != null)
                {
                    key = sharedKey;
                }
                else
                {
                    // With no shared key, an entry's key length is either the fixed one or, for
                    // -1, read from the entry with the position xored in; a length of zero leaves
                    // key null.
                    if (fixedKeyLength == -1)
                    {
                        keyLength = (short)(reader.ReadInt16() ^ (seed ^ 1877775651) + salt ^ position);
                    }
                    else
                    {
                        keyLength = fixedKeyLength;
                    }
                    if (keyLength != 0)
                    {
                        key = reader.ReadBytes(keyLength);
                        for (int i = 0; i != (int)key.Length; i++)
                        {
                            // Key bytes are xored with the bytes of stringMask in turn: i & 3
                            // picks the byte and << 3 turns that into a shift of 0, 8, 16 or 24,
                            // so key[5] uses bits 8 to 15.
                            key[i] = (byte)(key[i] ^ stringMask >> ((i & 3) << 3));
                        }
                    }
                    else
                    {
                        key = null;
                    }
                }
                // Flags are xored with the position and the mask; one exact value marks a
                // redirect, and any other value carries the bit flags and the payload length.
                flags = reader.ReadInt32() ^ position ^ -~~-(-~-~~(seed + -788988159 - salt)) ^ mask;
                if (flags != (seed ^ 1877776595) + salt)
                {
                    break;
                }
                // A redirect's four bytes are put together with byte 2 lowest, then byte 0, byte 3
                // and byte 1 highest, and xored with a negated derived value to give the next id.
                byte[] header = reader.ReadBytes(4);
                id = -896827458 - seed - salt ^ mask;
                id = (header[2] | header[3] << 16 | header[0] << 8 | header[1] << 24) ^ -id;
            }
            // Three bits of flags select no caching, compression and one-byte characters; the
            // masked value that remains is the payload byte count passed to ReadBytes.
            bool skipCache = (flags & 342648917 + seed + salt) != 0;
            bool compressed = (flags & (-1416390741 - seed ^ salt)) != 0;
            bool narrow = (flags & (seed ^ 267163885) + salt) != 0;
            flags &= 999528362 - seed - salt;
            // The keystream is applied in place to the array that ReadBytes returns.
            byte[] payload = StreamCipher.ApplyKeystream(key, reader.ReadBytes(flags));
            if ((publicKeyToken == null) != (state == seed + -729485093 + salt))
            {
                for (int j = 0; j < flags; j++)
                {
                    // Each token byte is rotated left by three bits before the xor, cycling
                    // through the eight token bytes: 0x81 becomes 0x0C.
                    byte tokenByte = publicKeyToken[7 & j];
                    tokenByte = (byte)(tokenByte << 3 | tokenByte >> 5);
                    payload[j] = (byte)(payload[j] ^ tokenByte);
                }
            }
            int check = state - 12;
            byte[] decoded;
            int length;
            if (compressed)
            {
                // A compressed payload begins with its decoded length in four bytes, byte 2
                // lowest, then bytes 3, 0 and 1; the compressed data follows at offset 4.
                length = payload[2] | payload[0] << 16 | payload[3] << 8 | payload[1] << 24;
                decoded = new byte[length];
                Decompress(payload, 4, decoded);
            }
            else
            {
                decoded = payload;
                length = flags;
            }
            // Narrow text maps each byte to the char with the same code, so bytes above 127 become
            // Latin-1 characters; otherwise the bytes are decoded as little-endian UTF-16.
            if (narrow && check == (732696433 - seed ^ salt))
            {
                char[] chrArray = new char[length];
                for (int k = 0; k < length; k++)
                {
                    chrArray[k] = (char)decoded[k];
                }
                str = new string(chrArray);
            }
            else
            {
                str = Encoding.Unicode.GetString(decoded, 0, (int)decoded.Length);
            }
            check += 1878058898 + seed - salt + (3 & check) << 5;
            // When check misses its expected value, the text is replaced by a number formatted
            // with a one-character format string built from a constant.
            if (check != -1876446841 - seed + salt)
            {
                int number = flags + id ^ seed + 1878995339 - salt ^ check & -1878057478 - seed + salt;
                StringBuilder formatBuilder = new StringBuilder();
                int formatCode = (-1877776389 ^ seed) - salt;
                formatBuilder.Append((char)(byte)formatCode);
                str = number.ToString(formatBuilder.ToString());
            }
            // Only cacheable strings are interned and stored, under the final id; after a redirect
            // that is the redirected id, not the one that was requested.
            if (!skipCache)
            {
                str = string.Intern(str);
                cache.Insert(id, str);
                // When the cache reaches a set count, the reader and the key material are
                // released; a later miss reopens the resource through the initialization branch.
                if (cache.Count() == (731092579 - seed ^ salt))
                {
                    reader.Close();
                    reader = null;
                    publicKeyToken = null;
                    sharedKey = null;
                }
            }
            return str;
        }
        finally
        {
            Monitor.Exit((object)cache);
        }
    }

    /// <summary>
    /// Maps int ids to strings with linear probing in a power-of-two array, starting at index key
    /// &amp; (length - 1); a null value marks an empty slot.
    /// </summary>
    [System.Reflection.DefaultMemberAttribute("Item")]
    internal sealed class IntStringTable
    {
#pragma warning disable 0649
        [StructLayout(LayoutKind.Sequential)]
        internal struct Slot
        {
            public int key;

            public string value;
        }
#pragma warning restore 0649

        private Slot[] slots;

        private int used;

        public IntStringTable()
        {
            slots = new Slot[16];
        }

        /// <summary>
        /// Capacity is doubled and the size doubles up from 16 until it reaches that value: 100
        /// becomes 200 and gives 256 slots; if the size overflows to a negative number, 16 is used.
        /// </summary>
        public IntStringTable(int capacity)
        {
            int size = 16;
            capacity = (int)((uint)capacity << 1);
            while (size < capacity && size > 0)
            {
                size = size << 1;
            }
            if (size < 0)
            {
                size = 16;
            }
            slots = new Slot[size];
        }

        /// <summary>
        /// Reinserts every stored pair into an array of twice the length using the same probing; if
        /// doubling overflows, the table is left as it is.
        /// </summary>
        private void Grow()
        {
            Slot[] oldSlots = slots;
            int length = (int)oldSlots.Length;
            int newLength = length * 2;
            if (newLength <= 0)
            {
                return;
            }
            Slot[] newSlots = new Slot[newLength];
            int moved = 0;
            for (int i = 0; i < length; i++)
            {
                string str = oldSlots[i].value;
                if (str != null)
                {
                    int key = oldSlots[i].key;
                    int index = key & newLength - 1;
                    while (true)
                    {
                        if (newSlots[index].value == null)
                        {
                            newSlots[index].value = str;
                            newSlots[index].key = key;
                            moved++;
                            break;
                        }
                        else
                        {
                            index++;
                            if (index >= newLength)
                            {
                                index = 0;
                            }
                        }
                    }
                }
            }
            slots = newSlots;
            used = moved;
        }

        /// <summary>
        /// Probing stops at the matching key or at an empty slot; an empty slot's key is zero, so
        /// Find(0) may stop there and return that slot's null value.
        /// </summary>
        public string Find(int value)
        {
            Slot[] table = slots;
            int length = (int)table.Length;
            int index = value & length - 1;
            string str = null;
            while (true)
            {
                if (table[index].key == value)
                {
                    str = table[index].value;
                    break;
                }
                else if (table[index].value == null)
                {
                    break;
                }
                else
                {
                    int next = index + 1;
                    index = next;
                    if (next >= length)
                    {
                        index = 0;
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// An existing key has its value replaced without changing used; a new key fills the first
        /// empty slot, and the table grows once more than half its slots are used, which keeps
        /// empty slots for probes to end on.
        /// </summary>
        public void Insert(int key, string value)
        {
            Slot[] table = slots;
            int length = (int)table.Length;
            int limit = length >> 1;
            int index = key & length - 1;
            while (true)
            {
                int existingKey = table[index].key;
                bool isEmpty = table[index].value == null;
                if (existingKey == key || isEmpty)
                {
                    table[index].value = value;
                    if (isEmpty)
                    {
                        table[index].key = key;
                        used = used + 1;
                        if (used > limit)
                        {
                            Grow();
                        }
                    }
                    break;
                }
                else
                {
                    index++;
                    if (index >= length)
                    {
                        index = 0;
                    }
                }
            }
        }

        public int Count()
        {
            return used;
        }
    }

    /// <summary>
    /// Reads little-endian integers and runs of bytes from the resource stream through a four-byte
    /// buffer.
    /// </summary>
    private sealed class BinaryStreamReader
    {
        private Stream stream;

        private byte[] buffer;

        public BinaryStreamReader(Stream stream0)
        {
            stream = stream0;
            buffer = new byte[4];
        }

        public Stream GetStream()
        {
            return stream;
        }

        public short ReadInt16()
        {
            Fill(2);
            // Little-endian order: bytes 0x34 0x12 give 0x1234.
            return (short)(buffer[0] | buffer[1] << 8);
        }

        public int ReadInt32()
        {
            Fill(4);
            return buffer[0] | buffer[1] << 8 | buffer[2] << 16 | buffer[3] << 24;
        }

        private void ThrowEndOfStream()
        {
            throw new EndOfStreamException();
        }

        /// <summary>
        /// Loops until count bytes are in the buffer, since Stream.Read may return fewer than
        /// asked; a read of zero bytes, or -1 from ReadByte, throws EndOfStreamException.
        /// </summary>
        private void Fill(int count)
        {
            int offset = 0;
            int read = 0;
            if (count == 1)
            {
                int value = stream.ReadByte();
                read = value;
                if (value == -1)
                {
                    ThrowEndOfStream();
                }
                buffer[0] = (byte)read;
                return;
            }
            do
            {
                read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    ThrowEndOfStream();
                }
                offset += read;
            }
            while (offset < count);
        }

        /// <summary>
        /// Clears both stream and buffer, so the reader cannot be used again; LookupString drops
        /// its reference at the same time.
        /// </summary>
        public void Close()
        {
            Stream current = stream;
            stream = null;
            if (current != null)
            {
                current.Close();
            }
            buffer = null;
        }

        /// <summary>
        /// Unlike Fill, a short stream is not an error here: the loop stops at the first zero-byte
        /// read and the result is trimmed to the bytes actually read.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            byte[] result = new byte[count];
            int offset = 0;
            do
            {
                int read = stream.Read(result, offset, count);
                if (read == 0)
                {
                    break;
                }
                offset = offset + read;
                count = count - read;
            }
            while (count > 0);
            if (offset != (int)result.Length)
            {
                byte[] trimmed = new byte[offset];
                Buffer.BlockCopy(result, 0, trimmed, 0, offset);
                result = trimmed;
            }
            return result;
        }
    }
}

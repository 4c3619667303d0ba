/*
 * Derives a 64-bit value from the executing assembly's identity and from the metadata tokens of
 * its own nested types, computes it once, and keeps it in a cache enciphered with XTEA-style
 * rounds. ComputeHash gathers the public key token, the UTF-16 name bytes and interleaved bytes of
 * two tokens, then runs them through a shift-add-xor mix. The TokenSeed classes chain their
 * Compute methods through the three TokenMixer functions, so the result changes whenever these
 * types' metadata tokens change. Each entry point checks that the calling assembly and the frame
 * three levels up the stack belong to this assembly, and returns a fixed value otherwise.
 */
using System;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading;

internal static class IntegrityCheck
{
    /// <summary>
    /// Holds the result between calls; a deciphered value of zero means the hash has not been
    /// computed yet.
    /// </summary>
    private static IntegrityCheck.TeaCipher hashCache = new IntegrityCheck.TeaCipher();

    /// <summary>
    /// NoInlining keeps this method as its own stack frame, which GetCallingAssembly and the frame
    /// count in CheckCallerFrame rely on. A caller from another assembly, or one that fails the
    /// frame check, gets zero instead of the value.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static long ComputeHash()
    {
        if (Assembly.GetCallingAssembly() != typeof(IntegrityCheck).Assembly || !IsTrustedCaller())
        {
            return (long)0;
        }
        // The lock makes the compute-and-store happen once; a thread that arrives during the first
        // computation waits, then reads the cached value.
        Monitor.Enter((object)hashCache);
        try
        {
            long num = hashCache.Decrypt();
            if (num == (long)0)
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                List<byte> bytes = new List<byte>();
                AssemblyName name = null;
                // If GetName throws, the name is rebuilt by parsing FullName, which still supplies
                // the simple name and the key token.
                try
                {
                    name = executingAssembly.GetName();
                }
                catch
                {
                    name = new AssemblyName(executingAssembly.FullName);
                }
                byte[] publicKeyToken = name.GetPublicKeyToken();
                // An empty token counts as a missing one, so an unsigned assembly contributes only
                // its name bytes.
                if (publicKeyToken != null && (int)publicKeyToken.Length == 0)
                {
                    publicKeyToken = null;
                }
                if (publicKeyToken != null)
                {
                    bytes.AddRange(publicKeyToken);
                }
                bytes.AddRange(Encoding.Unicode.GetBytes(name.Name));
                // The eight bytes interleave this type's token and the first seed token: token
                // bytes 3, 1, 2, 0 go to the even positions and seed bytes 2, 0, 1, 3 to the odd
                // ones.
                int typeToken = MetadataTokenOf(typeof(IntegrityCheck));
                int num1 = IntegrityCheck.TokenSeedOne.ComputeFirstToken();
                bytes.Add((byte)(typeToken >> 24));
                bytes.Add((byte)(num1 >> 16));
                bytes.Add((byte)(typeToken >> 8));
                bytes.Add((byte)num1);
                bytes.Add((byte)(typeToken >> 16));
                bytes.Add((byte)(num1 >> 8));
                bytes.Add((byte)typeToken);
                bytes.Add((byte)(num1 >> 24));
                int count = bytes.Count;
                ulong num2 = (ulong)0;
                // Each byte is added, then spread with a left-shift add and a right-shift xor;
                // each byte is zeroed once it is folded in, so the list ends holding only zeros.
                for (int i = 0; i != count; i++)
                {
                    num2 = num2 + bytes[i];
                    num2 = num2 + (num2 << 20);
                    num2 = num2 ^ num2 >> 12;
                    bytes[i] = (byte)0;
                }
                // A final shift-add, shift-xor, shift-add round follows the per-byte loop, and a
                // fixed constant is xored in before the value is stored.
                num2 = num2 + (num2 << 6);
                num2 = num2 ^ num2 >> 22;
                num2 = num2 + (num2 << 30);
                num = (long)num2;
                num = num ^ (long)7702569456866419619L;
                hashCache.Encrypt(num);
            }
            return num;
        }
        finally
        {
            Monitor.Exit((object)hashCache);
        }
    }

    /// <summary>
    /// Kept as a separate non-inlined frame so the fixed depth used by CheckCallerFrame lands on
    /// the intended method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller()
    {
        if (!CheckCallerFrame())
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CheckCallerFrame()
    {
        // Frame 0 is this method, 1 is IsTrustedCaller and 2 is the method that called it
        // (ComputeHash, Decrypt or Encrypt), so frame 3 is that method's caller; each method in
        // this chain is marked NoInlining so the count holds.
        StackTrace stackTrace = new StackTrace();
        StackFrame frame = stackTrace.GetFrame(3);
        MethodBase method = (object)frame == null ? null : frame.GetMethod();
        Type type = (object)method == null ? null : method.DeclaringType;
        // A frame declared by RuntimeMethodHandle, a missing frame or method, or a type from
        // another assembly each fails; only a frame from this assembly passes.
        if ((object)type == (object)typeof(RuntimeMethodHandle))
        {
            return false;
        }
        else if ((object)type == (object)null)
        {
            return false;
        }
        else if ((object)type.Assembly != (object)typeof(IntegrityCheck).Assembly)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// A type's metadata token comes from its row in the assembly's metadata tables, so these
    /// values change when types are added, removed or reordered.
    /// </summary>
    private static int MetadataTokenOf(Type type)
    {
        return type.MetadataToken;
    }

    /// <summary>
    /// Each TokenSeed class supplies its own type token and one Compute method. Calls run from
    /// First to Fifth to Third; Third calls Sixth and Fourth, Sixth calls Fourth, Fourth calls
    /// Second, and Second reads only tokens, so the chain ends without a cycle.
    /// </summary>
    private sealed class TokenSeedOne
    {
        public TokenSeedOne()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeFirstToken()
        {
            // The only seed method ComputeHash calls directly; it mixes the tokens of seeds Four,
            // One and Three with the whole Fifth chain.
            return IntegrityCheck.TokenMixer.Fold(IntegrityCheck.TokenMixer.Blend(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFour)), IntegrityCheck.TokenMixer.Fold(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedOne)), IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedThree)))), IntegrityCheck.TokenSeedFive.ComputeFifthToken());
        }
    }

    private sealed class TokenSeedTwo
    {
        public TokenSeedTwo()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSecondToken()
        {
            // The one seed method that calls no other Compute method; it mixes the tokens of all
            // six seed types.
            return IntegrityCheck.TokenMixer.Fold(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedTwo)), IntegrityCheck.TokenMixer.Combine(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedOne)), IntegrityCheck.TokenMixer.Blend(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFour)), IntegrityCheck.TokenMixer.Fold(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedSix)), IntegrityCheck.TokenMixer.Combine(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedThree)), IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFive)))))));
        }
    }

    /// <summary>
    /// Holds a 64-bit value as two 32-bit halves after 32 XTEA-style rounds under a fixed 128-bit
    /// key, so the fields hold the enciphered halves rather than the value itself.
    /// </summary>
    private sealed class TeaCipher
    {
        private int low;

        private int high;

        internal TeaCipher()
        {
            // Fills the halves by enciphering zero, the value that ComputeHash treats as not yet
            // computed; this call passes through the same caller checks as any other.
            Encrypt(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal long Decrypt()
        {
            // A caller from another assembly, or one that fails the frame check, gets a fixed
            // nonzero value instead of the stored one.
            if (Assembly.GetCallingAssembly() != typeof(IntegrityCheck.TeaCipher).Assembly)
            {
                return (long)2918384L;
            }
            else if (!IntegrityCheck.IsTrustedCaller())
            {
                return (long)2918384L;
            }
            else
            {
                // Both methods build the same four-word key in a fresh array on each call.
                int[] key = new int[] { 0x11111111, 0x22222222, 0x33333333, 0x44444444 };
                int num1 = this.low;
                int num2 = this.high;
                int delta = unchecked(-~~-~-~-~1640531524);
                int sum = unchecked(-~-~-~-~~-~957401314);
                for (int i = 0; i != 32; i++)
                {
                    // Each round subtracts from the high half using key index sum>>11&3, steps sum
                    // down by delta, then subtracts from the low half using index sum&3, the
                    // reverse of Encrypt's step order.
                    num2 = num2 - ((num1 << 4 ^ num1 >> 5) + num1 ^ sum + key[sum >> 11 & 3]);
                    sum = sum - delta;
                    num1 = num1 - ((num2 << 4 ^ num2 >> 5) + num2 ^ sum + key[sum & 3]);
                }
                // The local key array is zeroed once the rounds finish.
                for (int j = 0; j != 4; j++)
                {
                    key[j] = 0;
                }
                // The uint cast keeps the low half from sign-extending: with a low half of -1, a
                // plain cast would set all 32 upper bits and wipe out the high half.
                ulong result = (ulong)num2 << 32;
                result = result | (ulong)((uint)num1);
                return (long)result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Encrypt(long n)
        {
            if (Assembly.GetCallingAssembly() != typeof(IntegrityCheck.TeaCipher).Assembly)
            {
                return;
            }
            else if (!IntegrityCheck.IsTrustedCaller())
            {
                return;
            }
            else
            {
                int[] key = new int[] { 0x11111111, 0x22222222, 0x33333333, 0x44444444 };
                int delta = unchecked(-~-~-~~-~1640531528);
                // The low 32 bits of n go to low and the high 32 bits to high, the layout that
                // Decrypt packs back with high in the upper half.
                int num2 = (int)n;
                int num3 = (int)(n >> 32);
                int sum = 0;
                for (int i = 0; i != 32; i++)
                {
                    // Each round adds to the low half using key index sum&3, steps sum up by
                    // delta, then adds to the high half using index sum>>11&3.
                    num2 = num2 + ((num3 << 4 ^ num3 >> 5) + num3 ^ sum + key[sum & 3]);
                    sum = sum + delta;
                    num3 = num3 + ((num2 << 4 ^ num2 >> 5) + num2 ^ sum + key[sum >> 11 & 3]);
                }
                for (int j = 0; j != 4; j++)
                {
                    key[j] = 0;
                }
                this.low = num2;
                this.high = num3;
            }
        }
    }

    private sealed class TokenSeedThree
    {
        public TokenSeedThree()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeThirdToken()
        {
            return IntegrityCheck.TokenMixer.Blend(IntegrityCheck.TokenMixer.Blend(IntegrityCheck.TokenSeedSix.ComputeSixthToken(), IntegrityCheck.TokenMixer.Combine(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedThree)), IntegrityCheck.TokenSeedFour.ComputeFourthToken())), IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFive)));
        }
    }

    private sealed class TokenSeedFour
    {
        public TokenSeedFour()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeFourthToken()
        {
            return IntegrityCheck.TokenMixer.Combine(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedSix)), IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedTwo)) ^ IntegrityCheck.TokenMixer.Blend(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFour)), IntegrityCheck.TokenMixer.Fold(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFive)), IntegrityCheck.TokenSeedTwo.ComputeSecondToken())));
        }
    }

    private sealed class TokenSeedFive
    {
        public TokenSeedFive()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeFifthToken()
        {
            return IntegrityCheck.TokenMixer.Combine(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFive)), IntegrityCheck.TokenMixer.Fold(IntegrityCheck.TokenMixer.Blend(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedThree)), IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedOne))), IntegrityCheck.TokenMixer.Fold(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedSix)) ^ ~unchecked(-(-~-~~-~-~-925808675)), IntegrityCheck.TokenSeedThree.ComputeThirdToken())));
        }
    }

    private sealed class TokenSeedSix
    {
        public TokenSeedSix()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ComputeSixthToken()
        {
            return unchecked(IntegrityCheck.TokenMixer.Fold(IntegrityCheck.TokenMixer.Combine(IntegrityCheck.TokenSeedFour.ComputeFourthToken() ^ -~-~~-~-(-~~-527758446), IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedTwo))), IntegrityCheck.TokenMixer.Blend(IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedOne)) ^ IntegrityCheck.MetadataTokenOf(typeof(IntegrityCheck.TokenSeedFive)), -~-~-~-~~-~669713592)));
        }
    }

    /// <summary>
    /// Three mixing functions used by the seed methods; C# binds + and - tighter than ^, so Combine
    /// is n ^ (n2 - k), Blend is (n - a) ^ (n2 + b), and Fold is n ^ ((n2 - c) ^ (n - n2)), each
    /// with a fixed constant.
    /// </summary>
    private static class TokenMixer
    {
        internal static int Combine(int n, int n2)
        {
            return n ^ n2 - ~unchecked(-~-(-~~-(-~~1752995139)));
        }

        internal static int Blend(int n, int n2)
        {
            return unchecked(n - -~-~~-(-~-~~711777849) ^ n2 + -~~-(-~-~~2114360543));
        }

        internal static int Fold(int n, int n2)
        {
            // Fold(x, x) reduces to x ^ (x - c), since the n - n2 term becomes zero.
            return n ^ (n2 - unchecked(-~-~-~~-~1082933608) ^ n - n2);
        }
    }
}

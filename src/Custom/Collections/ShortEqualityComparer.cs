/*
 * Compares shorts by value; the hash is the value widened to int, so -1 hashes to -1.
 */
using System.Collections.Generic;

namespace Custom.Collections {
    public class ShortEqualityComparer : IEqualityComparer<short> {
        public bool Equals(short value1, short value2) {
            return value1 == value2;
        }

        public int GetHashCode(short value) {
            return value;
        }
    }
}

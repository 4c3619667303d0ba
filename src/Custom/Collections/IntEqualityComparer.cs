/*
 * Compares ints by value and uses the value itself as the hash, so equal keys hash alike.
 */
using System.Collections.Generic;

namespace Custom.Collections {
    public class IntEqualityComparer : IEqualityComparer<int> {
        public bool Equals(int value1, int value2) {
            return value1 == value2;
        }

        public int GetHashCode(int value) {
            return value;
        }
    }
}

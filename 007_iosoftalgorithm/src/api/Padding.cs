/*
 * Defines a closed set of eight padding schemes as an enum-style class. Each constant is a single
 * shared instance, created once in the static constructor with its name and an ordinal from 0 to
 * 7, in the same order as the nested __Enum. Callers pass these instances around, as
 * AESSymmetricKey passes NoPadding for GCM, and use values or valueOf to enumerate the constants
 * or look one up by name.
 */
using System;

namespace io.soft.algorithm.api
{
    [Serializable]
    public sealed class Padding : java.lang.Enum, DataPadding
    {
        [Serializable]
        public enum __Enum
        {
            PKCS5Padding,
            PKCS7Padding,
            ZeroPadding,
            Ansix923Padding,
            ISO_ICE_7816d4Padding,
            ISO10126Padding,
            NoPadding,
            OptionalZeroPadding
        }

        public static Padding NoPadding;

        public static Padding ZeroPadding;

        private static Padding[] allValues;

        private Padding(string name, int ordinal)
            : base(name, ordinal)
        {
        }

        public static Padding[] values()
        {
            // Returns a copy, so callers cannot reorder or replace the entries in allValues.
            return (Padding[])Padding.allValues.Clone();
        }

        public static Padding valueOf(string name)
        {
            // Looks the constant up by its exact name through java.lang.Enum.valueOf. The names
            // given to the constructors below are the ones that match.
            return (Padding)java.lang.Enum.valueOf(ikvm.@internal.ClassLiteral<Padding>.Value, name);
        }

        public static Padding PKCS5Padding;

        public static Padding PKCS7Padding;

        public static Padding Ansix923Padding;

        public static Padding ISO_ICE_7816d4Padding;

        public static Padding ISO10126Padding;

        public static Padding OptionalZeroPadding;

        static Padding()
        {
            Padding.PKCS5Padding = new Padding("PKCS5Padding", 0);
            Padding.PKCS7Padding = new Padding("PKCS7Padding", 1);
            Padding.ZeroPadding = new Padding("ZeroPadding", 2);
            Padding.Ansix923Padding = new Padding("Ansix923Padding", 3);
            Padding.ISO_ICE_7816d4Padding = new Padding("ISO_ICE_7816d4Padding", 4);
            Padding.ISO10126Padding = new Padding("ISO10126Padding", 5);
            Padding.NoPadding = new Padding("NoPadding", 6);
            Padding.OptionalZeroPadding = new Padding("OptionalZeroPadding", 7);
            // allValues must list the constants in ordinal order, because values() hands back this
            // order.
            allValues = new Padding[8]
            {
               PKCS5Padding, PKCS7Padding, ZeroPadding, Ansix923Padding, ISO_ICE_7816d4Padding, ISO10126Padding, NoPadding, OptionalZeroPadding
            };
        }
    }
}

/*
 * Builds two lookup tables that turn the ordinal of each Mode and Padding constant into a fixed
 * case number. Mode ECB through GCM become 1 to 6, and Padding NoPadding through ISO10126Padding
 * become 1 to 8. The static constructor fills both tables once. EnsureLoaded has an empty body, so
 * calling it only makes sure that constructor has run. Any slot whose constant is not assigned
 * keeps the default 0.
 */
namespace io.soft.algorithm.api.v1
{
    using global::io.soft.algorithm.crypto.paddings;
    using global::io.soft.algorithm.exception;
    using global::IKVM.Attributes;
    using global::java.lang;
    using global::System.Runtime.CompilerServices;
    
    
    [SourceFile("SM4Cipher.java")]
    [Modifiers(Modifiers.Synthetic | Modifiers.Super)]
    [InnerClass(null, Modifiers.Static | Modifiers.Synthetic)]
    [EnclosingMethod("io.soft.algorithm.api.v1.SM4Cipher", null, null)]
    internal sealed class CipherSwitchMaps : Object
    {
        
        /// <summary>
        /// Indexed by Mode.ordinal(). The value is the case number assigned in the static
        /// constructor, not the ordinal itself.
        /// </summary>
        [Modifiers(Modifiers.Static | Modifiers.Synthetic | Modifiers.Final)]
        internal static int[] ModeOrdinals;
        
        [Modifiers(Modifiers.Static | Modifiers.Synthetic | Modifiers.Final)]
        internal static int[] PaddingOrdinals;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [global::System.Runtime.CompilerServices.SpecialName]
        public static void EnsureLoaded()
        {
        }
        
        [LineNumberTable(new byte[] {
                15, 255, 161, 113, 24})]
        static CipherSwitchMaps()
        {
            // Sizing the array from values().Length gives every constant's ordinal() a valid
            // index.
            ModeOrdinals = new int[Mode.values().Length];
            // Each assignment has its own try block. A NoSuchFieldError for one constant leaves
            // only that slot at 0, and the remaining assignments still run.
            try
            {
                ModeOrdinals[Mode.ECB.ordinal()] = 1;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                ModeOrdinals[Mode.CBC.ordinal()] = 2;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                ModeOrdinals[Mode.CFB.ordinal()] = 3;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                ModeOrdinals[Mode.OFB.ordinal()] = 4;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                ModeOrdinals[Mode.CTR.ordinal()] = 5;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                ModeOrdinals[Mode.GCM.ordinal()] = 6;
            }
            catch (NoSuchFieldError _)
            {
            }
            // Padding follows the same scheme. Case numbers come from the order of assignment, not
            // from declaration order. For example, if PKCS7Padding had ordinal 0,
            // PaddingOrdinals[0] would hold 2.
            PaddingOrdinals = new int[Padding.values().Length];
            try
            {
                PaddingOrdinals[Padding.NoPadding.ordinal()] = 1;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.PKCS7Padding.ordinal()] = 2;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.PKCS5Padding.ordinal()] = 3;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.ZeroPadding.ordinal()] = 4;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.OptionalZeroPadding.ordinal()] = 5;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.Ansix923Padding.ordinal()] = 6;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.ISO_ICE_7816d4Padding.ordinal()] = 7;
            }
            catch (NoSuchFieldError _)
            {
            }
            try
            {
                PaddingOrdinals[Padding.ISO10126Padding.ordinal()] = 8;
            }
            catch (NoSuchFieldError _)
            {
            }
        }
        
        /// <summary>
        /// Every call to this constructor throws, so the class is used only through its static
        /// members.
        /// </summary>
        internal CipherSwitchMaps() =>
            throw null;
    }
}

namespace io.soft.algorithm.api
{
    /// <summary>
    /// The symmetric algorithms of SymmetricKey (a Java enum): SM4, AES and DES, which stands for
    /// triple DES (DESede).
    /// </summary>
    public sealed class SymmetricAlg : java.lang.Enum
    {
        public static readonly SymmetricAlg SM4 = new SymmetricAlg("SM4", 0);
        public static readonly SymmetricAlg AES = new SymmetricAlg("AES", 1);
        public static readonly SymmetricAlg DES = new SymmetricAlg("DES", 2);
        private static readonly SymmetricAlg[] allValues = { SM4, AES, DES };

        private SymmetricAlg(string name, int ordinal) : base(name, ordinal) { }

        public static SymmetricAlg[] values() => (SymmetricAlg[])allValues.Clone();

        public static SymmetricAlg valueOf(string name) => (SymmetricAlg)valueOf(ikvm.@internal.ClassLiteral<SymmetricAlg>.Value, name);
    }
}

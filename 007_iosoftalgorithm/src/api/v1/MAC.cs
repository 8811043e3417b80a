/*
 * Chooses a MAC implementation from the algorithm's kind. It reads AlgorithmKindMap.KindByOrdinal
 * at the algorithm's ordinal and returns Cmac or Hmac. The base mac overloads return null unless a
 * subclass overrides them.
 */
using System;
using System.Runtime.CompilerServices;

using js = ikvm.@internal;
using ss = IKVM.Attributes;

namespace io.soft.algorithm.api.v1 {

    using LineNumberTable = ss.LineNumberTableAttribute;
    using SourceFile = ss.SourceFileAttribute;

[SourceFile("MAC.java")]
    public class MAC : System.Object {

    public io.soft.algorithm.crypto.Digest digest;

[LineNumberTable(new byte[] { 159, 154, 223, 5, 137 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public static MAC getInstance(Algorithm alg){
// Kinds 1, 2 and 3 select Cmac, and any other value selects Hmac. For example, a table entry of 2
// gives Cmac and an entry of 0 gives Hmac.
switch (AlgorithmKindMap.KindByOrdinal[alg.ordinal()]) {
        case 1: 
        case 2: 
        case 3: 
            return new Cmac(alg);
        default: 
            return new Hmac(alg);
    }
}
public virtual byte[] mac(byte[] key, byte[] data) {
return null;
}
[LineNumberTable(new byte[] { 159, 150, 104 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public MAC() : base() {
// digest is public and starts out null.
digest = null;
}
public virtual byte[] mac(byte[] key, java.io.InputStream stream) {
return null;
}
public virtual byte[] mac(byte[] key, java.io.File file) {
return null;}
}

}

/*
 * Holds an ASN.1 AlgorithmIdentifier: an object identifier naming an algorithm, plus optional
 * parameters. Instances come from the public constructors or from getInstance, which parses a one-
 * or two-element sequence. toASN1Primitive writes the same shape back as a DER sequence and leaves
 * out absent parameters.
 */
namespace io.soft.algorithm.asn1
{
    using global::io.soft.algorithm.util;
    using global::IKVM.Attributes;
    using global::java.lang;
    using global::System.Runtime.CompilerServices;
    
    public class AlgorithmIdentifier : ASN1Object
    {
        
        private ASN1ObjectIdentifier algorithm;
        
        /// <summary>
        /// Null when the parsed sequence had one element or the one-argument constructor was used.
        /// toASN1Primitive then omits it.
        /// </summary>
        private ASN1Encodable parameters;
        
        [LineNumberTable(new byte[] {
                159, 161, 139, 135, 134, 174})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AlgorithmIdentifier getInstance(object obj)
        {
            // Returns an existing instance as is and returns null for null input. Any other object
            // is read as a sequence and parsed.
            if (obj is AlgorithmIdentifier)
            {
                return (AlgorithmIdentifier)obj;
            }
            if (obj != null)
            {
                return new AlgorithmIdentifier(ASN1Sequence.getInstance(obj));
            }
            return null;
        }
        
        [LineNumberTable(new byte[] {
                159, 189, 104, 152, 112, 186, 146, 140, 210, 135})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AlgorithmIdentifier(ASN1Sequence a)
        {
            // Only one or two elements are accepted. For example, an empty or three-element
            // sequence throws IllegalArgumentException with the size in the message.
            if (a.size() < 1 || a.size() > 2)
            {
                throw new IllegalArgumentException(new StringBuilder().append("Bad sequence size: ").append(a.size()).toString());
            }
            algorithm = ASN1ObjectIdentifier.getInstance(a.getObjectAt(0));
            // The second element is kept as is, without checking its type.
            if (a.size() == 2)
            {
                parameters = a.getObjectAt(1);
            }
            else
            {
                parameters = null;
            }
        }
        
        [LineNumberTable(13)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AlgorithmIdentifier getInstance(ASN1TaggedObject obj, bool @explicit)
        {
            // The explicit flag is passed to ASN1Sequence.getInstance to decide how the tagged
            // content is read. The resulting sequence then goes through the object overload.
            return getInstance(ASN1Sequence.getInstance(obj, @explicit));
        }
        
        [LineNumberTable(new byte[] {
                159, 175, 104, 103})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AlgorithmIdentifier(ASN1ObjectIdentifier algorithm)
        {
            this.algorithm = algorithm;
        }
        
        [LineNumberTable(new byte[] {
                159, 182, 104, 103, 103})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AlgorithmIdentifier(ASN1ObjectIdentifier algorithm, ASN1Encodable parameters)
        {
            this.algorithm = algorithm;
            this.parameters = parameters;
        }
        
        public virtual ASN1ObjectIdentifier getAlgorithm() =>
            algorithm;
        
        public virtual ASN1Encodable getParameters() =>
            parameters;
        
        [LineNumberTable(new byte[] {
                36, 134, 140, 139, 172})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ASN1Primitive toASN1Primitive()
        {
            // The identifier always comes first, then the parameters if present. This matches the
            // order the parsing constructor reads, so parsing and re-encoding keeps the element
            // count.
            ASN1EncodableVector aSN1EncodableVector = new ASN1EncodableVector();
            aSN1EncodableVector.add(algorithm);
            if (parameters != null)
            {
                aSN1EncodableVector.add(parameters);
            }
            return new DERSequence(aSN1EncodableVector);
        }
    }
}

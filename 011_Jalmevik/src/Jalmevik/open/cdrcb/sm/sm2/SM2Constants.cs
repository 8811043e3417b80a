/*
 * Loads the SM2P256V1 curve from BouncyCastle once, in the static constructor. Its curve and
 * domain parameters are shared by SM2KeyHelper for every key it builds.
 */
using System;
using System.Threading.Tasks;using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;

namespace Jalmevik.open.cdrcb.sm.sm2
{
    class SM2Constants
    {
        public static readonly ECCurve Curve;
        public static readonly ECDomainParameters DomainParam;

        static SM2Constants()
        {
            var param = GMNamedCurves.GetByName("SM2P256V1");
            Curve = param.Curve;
            DomainParam = new ECDomainParameters(param);
        }
    }
}

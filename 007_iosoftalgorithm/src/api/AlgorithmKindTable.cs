/*
 * Maps each SymmetricAlg ordinal to the kind code that SymmetricKey.newInstance switches on: 1 for
 * SM4, 2 for AES, 3 for DES, and the array default of 0 for every other constant.
 */
namespace io.soft.algorithm.api
{
	internal sealed class AlgorithmKindTable : java.lang.Object
	{
		internal static int[] AlgorithmKindCodes;

		static AlgorithmKindTable()
		{
			AlgorithmKindCodes = new int[SymmetricAlg.values().Length];
			try
			{
				AlgorithmKindCodes[SymmetricAlg.SM4.ordinal()] = 1;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmKindCodes[SymmetricAlg.AES.ordinal()] = 2;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmKindCodes[SymmetricAlg.DES.ordinal()] = 3;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
		}
	}
}

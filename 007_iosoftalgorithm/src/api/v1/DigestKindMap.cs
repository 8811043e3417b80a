namespace io.soft.algorithm.api.v1
{
	/// <summary>
	/// Maps each Algorithm ordinal to a branch number for the switch in Hmac: SHA1 is 1, MD5 2,
	/// SHA224 to SHA512 3 to 6 and SM3 7. A slot left at 0 means no matching branch.
	/// </summary>
	internal static class DigestKindMap
	{
		internal static readonly int[] aau = Build(Algorithm.SHA1, Algorithm.MD5, Algorithm.SHA224, Algorithm.SHA256, Algorithm.SHA384, Algorithm.SHA512, Algorithm.SM3);

		/// <summary>A table giving the algorithms their branch numbers 1, 2, ... in the order named.</summary>
		internal static int[] Build(params Algorithm[] order)
		{
			int[] table = new int[Algorithm.values().Length];
			for (int i = 0; i < order.Length; i++)
				table[order[i].ordinal()] = i + 1;
			return table;
		}
	}

	/// <summary>
	/// Maps each Algorithm ordinal to a branch number for the switch in RSASignature: NONE is 1,
	/// SHA1 to SHA512 2 to 6 and MD5 7. A slot left at 0 means no matching branch.
	/// </summary>
	internal static class AlgorithmCodes
	{
		internal static readonly int[] abr = DigestKindMap.Build(Algorithm.NONE, Algorithm.SHA1, Algorithm.SHA224, Algorithm.SHA256, Algorithm.SHA384, Algorithm.SHA512, Algorithm.MD5);
	}
}

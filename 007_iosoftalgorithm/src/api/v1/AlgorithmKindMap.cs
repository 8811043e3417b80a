/*
 * Builds a lookup table from each Algorithm ordinal to a small code: 1 for SM4, 2 for AES, 3 for
 * DESede, and 0 for every other constant.
 */
namespace io.soft.algorithm.api.v1
{
  internal sealed class AlgorithmKindMap : java.lang.Object
  {
    static AlgorithmKindMap()
    {
      AlgorithmKindMap.KindByOrdinal = new int[Algorithm.values().Length];
      try
      {
        AlgorithmKindMap.KindByOrdinal[Algorithm.SM4.ordinal()] = 1;
      }
      catch (java.lang.NoSuchFieldError)
      {
      }
      try
      {
        AlgorithmKindMap.KindByOrdinal[Algorithm.AES.ordinal()] = 2;
      }
      catch (java.lang.NoSuchFieldError)
      {
      }
      try
      {
        AlgorithmKindMap.KindByOrdinal[Algorithm.DESede.ordinal()] = 3;
      }
      catch (java.lang.NoSuchFieldError)
      {
      }
    }

    /// <summary>
    /// The body is empty; calling it only forces the static constructor to fill the table before
    /// first use.
    /// </summary>
    public static void Initialize()
    {
    }

    internal static int[] KindByOrdinal;

    internal AlgorithmKindMap() { }
  }
}

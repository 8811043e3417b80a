namespace io.soft.algorithm.api
{
    /// <summary>What Cipher.getInstance takes as padding: a block padding (Padding) or an RSA one (RSAPadding).</summary>
    public interface DataPadding
    {
    }
}

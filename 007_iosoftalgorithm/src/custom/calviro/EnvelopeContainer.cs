/*
 * Carries an envelope's two hex ciphertexts, the SM2-encrypted session key and the SM4-encrypted
 * data, from unionEncDataWithByEnv to the caller.
 */
namespace io.soft.algorithm.custom.calviro
{
	public class EnvelopeContainer : java.lang.Object
	{
		internal string dataCipher;

		internal string keyCipher;

		public EnvelopeContainer() : base()
		{
		}

		public virtual void setKeyCipher(string keyCipher)
		{
			this.keyCipher = keyCipher;
		}

		public virtual void setDataCipher(string dataCipher)
		{
			this.dataCipher = dataCipher;
		}

		public virtual string getDataCipher()
		{
			return this.dataCipher;
		}

		public virtual string getKeyCipher()
		{
			return this.keyCipher;
		}
	}
}

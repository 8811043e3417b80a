/*
 * Holds a success code with a public and a private key as byte arrays. The setters keep the array
 * references they receive and the getters return those same arrays.
 */
namespace io.soft.algorithm.custom.calviro
{
	public class KeyContainer : java.lang.Object
	{
		internal int success;

		internal byte[] pkValue;

		internal byte[] vkValue;

		public KeyContainer() : base()
		{
		}

		public virtual int getSuccess()
		{
			return this.success;
		}

		public virtual void setSuccess(int success)
		{
			this.success = success;
		}

		public virtual byte[] getPkValue()
		{
			return this.pkValue;
		}

		public virtual void setPkValue(byte[] pkValue)
		{
			this.pkValue = pkValue;
		}

		public virtual byte[] getVkValue()
		{
			return this.vkValue;
		}

		public virtual void setVkValue(byte[] vkValue)
		{
			this.vkValue = vkValue;
		}
	}
}

using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest.n_eShop
{
	/// <summary>
	/// The base of the online-mall adapters (n_eShop_&lt;type&gt;). Only the shape Puma's
	/// Token calls is here; the adapters and their send/receive loop come with Puma's commands
	/// (issue 8), so CreateInterFace finds none in the build yet.
	/// </summary>
	public class n_eShop
	{
		public static n_eShop CreateInterFace(string type, string appid)
		{
			Type t = typeof(n_eShop).Assembly.GetType(typeof(n_eShop).Namespace + "." + type, false, true)
				?? typeof(n_eShop).Assembly.GetType(typeof(n_eShop).Namespace + ".n_eShop_" + type, false, true);
			return t == null ? null : Activator.CreateInstance(t) as n_eShop;
		}

		public virtual List<xdic> UpdateOrderStatus(List<xdic> list)
		{
			throw new NotSupportedException("n_eShop.UpdateOrderStatus: the mall adapters are not in the build yet");
		}
	}
}

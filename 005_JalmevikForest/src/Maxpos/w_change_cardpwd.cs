/*
 * Maxpos window class that adds nothing to the shared max_change_cardpwd form it inherits.
 */
namespace Jalmevik.Forest.Maxpos
{
	class w_change_cardpwd : Jalmevik.Forest.Shares.max_change_cardpwd
	{
		public w_change_cardpwd()
		{
		}
	}
}

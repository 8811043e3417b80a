/*
 * Declares a class whose only member is an empty public constructor.
 */
namespace g {
	public class svcapi {
		public svcapi() {
		}
	}
}

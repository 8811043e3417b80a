/*
 * Defines an attribute class with no members or settings of its own.
 */
using System;

namespace g {
	public class ApiAttribute : Attribute {
		public ApiAttribute() {

		}
	}
}

using System.Collections.Concurrent;

namespace Jalmevik.FWS
{
	/// <summary>Values kept for a caller between commands, by name.</summary>
	public class fsession
	{
		private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

		public object this[string name]
		{
			get { object value; return _items.TryGetValue(name, out value) ? value : null; }
			set { _items[name] = value; }
		}
	}
}

/*
 * Keeps a locked stack of reusable T instances. Push returns an item, and Pop takes the most
 * recently pushed one or makes a new one when the pool is empty.
 */
using System;
using System.Collections.Generic;
namespace g
{
	///-----------------------------------------------------------------------
	/// <summary>
	/// プール
	/// </summary>
	public class xpool<T>
	where T : new()
	{
		private Stack<T>  _pool;

		//=======================================================================
		// プロパティ

			public int Count { get { return _pool.Count; } }

		//=======================================================================
		// pool

			///-----------------------------------------------------------------------
			/// <summary>
			/// プールを初期化
			/// </summary>
			public xpool(int capacity)
			{
				// The capacity only presizes the stack; it does not limit how many items Push
				// accepts.
				_pool = new Stack<T>(capacity);
			}

			///-----------------------------------------------------------------------
			/// <summary>
			/// アイテムをクリア
			/// </summary>
			public void Clear()
			{
				lock(_pool){
					_pool.Clear();
				}
			}

			///-----------------------------------------------------------------------
			/// <summary>
			/// プールにアイテムを戻す
			/// </summary>
			public void Push(T item)
			{
				// Rejecting null keeps Pop from handing out null for reference types.
				if(item == null) throw new ArgumentNullException("item");
				lock(_pool){
					_pool.Push(item);
				}
			}

			///-----------------------------------------------------------------------
			/// <summary>
			/// プールからアイテムを取り出す
			/// </summary>
			public T Pop()
			{
				lock(_pool){
					try{
						// An empty stack throws here; catching it sends the empty case to the
						// fallback below.
						return _pool.Pop();
					}catch(InvalidOperationException){
					}
					// For a reference type default(T) is null, so a new instance is built; for a
					// value type the default value is returned.
					return (default(T) != null) ? default(T) : new T();
				}
			}
	}
}

/*
 * Times nested blocks of work and logs them through xlog. TraceAt opens a block at a log level,
 * MarkText logs a lap inside the innermost block, and Mark with no text closes it. Blocks live on
 * a static stack of go_info records. The print overloads write timestamped text and are only
 * called in builds defining XDEBUG.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
namespace g
{
	/// <summary>
	/// 調査表示用
	/// </summary>
	public static class DebugTrace
	{
		///-----------------------------------------------------------------------
		/// <summary>
		/// 処理ブロックごとにかかった時間を表示する
		/// </summary>
		public static void Mark()
		{
			MarkText(null);
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 処理ブロックごとにかかった時間を表示する
		/// </summary>
		public static void MarkText(string text)
		{
			Trace(text,false);
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 処理ブロックごとにかかった時間を表示する
		/// </summary>
		public static void Trace(string text, bool newblock)
		{
			if(_go_infos == null){
				_go_infos = new Stack<go_info>();
			}
			// Lapping or closing needs an open block, so with an empty stack the call throws
			// instead of peeking.
			if(newblock == false && _go_infos.Count == 0) throw new InvalidOperationException();

			go_info info;
			if(newblock){
				info = new go_info();
				_go_infos.Push(info);
			}else{
				info = _go_infos.Peek();
			}

			// A fresh block has zero ticks, so the first call on it logs the title and starts the
			// clock; later calls with text log a lap, and a null text ends the block.
			if(info.ticks == 0){
				info.title = text;
				xlog.write(_go_level,">> {0,-6}",info.title);
				info.ticks = DateTime.Now.Ticks;
			}else if(text != null){
				// Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds: a
				// difference of 25,000,000 ticks logs 2500. The clock restarts, so each lap is
				// timed from the previous mark.
				xlog.write(_go_level,"-- {0,-8}{1,6} {2}",info.title,(DateTime.Now.Ticks - info.ticks)/10000L,text);
				info.ticks = DateTime.Now.Ticks;
			}else{
				// The closing time runs from the last lap, not from the block's start; popping
				// makes the enclosing block current again.
				xlog.write(_go_level,"<< {0,-8}{1,6}",info.title,(DateTime.Now.Ticks - info.ticks)/10000L);
				_go_infos.Pop();
			}
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 処理ブロックごとにかかった時間を表示する
		/// </summary>
		public static void TraceAt(string text,xloglevel level)
		{
			// The level is not restored when this block closes, so outer blocks keep logging at it
			// until the next TraceAt.
			_go_level = level;
			Trace(text,true);
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 処理ブロックごとにかかった時間を表示する
		/// </summary>
		public static void TraceFormat(string format,params object[] args)
		{
			MarkText(string.Format(format,args));
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 指定したテキストを表示
		/// </summary>
		[Conditional("XDEBUG")]
		public static void print(string text)
		{
			p(text);
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 指定したテキストを表示
		/// </summary>
		[Conditional("XDEBUG")]
		public static void print(string format,params object[] args)
		{
			p(string.Format(format,args));
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 指定したテキストを表示
		/// </summary>
		[Conditional("XDEBUG")]
		public static void print(object obj)
		{
			p(xapi.get_object_text(obj));
		}

		///-----------------------------------------------------------------------
		private static void p(string text)
		{
			string text2 = string.Format("X {0} {1}",DateTime.Now.ToString("HH:mm:ss.fff"),text);
			// With a debugger attached the text goes to its output window, otherwise to standard
			// output.
			if(Debugger.IsAttached){
				Debug.WriteLine(text2);
			}else{
				Console.WriteLine(text2);
			}
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 情報
		/// </summary>
		private static xloglevel                _go_level  = xloglevel.info;
		private static Stack<go_info>           _go_infos  = null;
		private class go_info
		{
			public string      title = null;
			public long        ticks = 0;
		}
	}
}

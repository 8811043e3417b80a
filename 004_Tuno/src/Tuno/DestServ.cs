/*
 * Parses destination IDs of six digits, four digits and letters, and writes or checks an
 * authentication record for one. WriteAuthenTo emits the ID, a time, a random int and the SignData
 * result. The reader reads the ID string itself, builds a DestServ from it, then calls CheckAuthen
 * for the rest.
 */
using Velvovio;
using System.Collections.Concurrent;
using System;
using System.Text.RegularExpressions;

namespace Tuno {
	public class DestServ {
		public string ID { get; }
		public int CorpID { get; }
		public int BranchID { get; }
		public string ServiceID { get; }
		public string FullBranchID { get; }

		public DestServ(string dest) {
			// Input is upper-cased first: "123456-0007-abc" gives ID 123456-0007-ABC, CorpID
			// 123456, BranchID 7, ServiceID ABC and FullBranchID 123456-0007.
			string destUpper = dest.ToUpper();
			var m = Regex.Match(destUpper, @"^(\d{6})-(\d{4})-([A-Z]+)$");
			if (!m.Success) throw new FormatException("invalid DestServ: " + dest);
			ID = destUpper;
			CorpID = int.Parse(m.Groups[1].Value);
			BranchID = int.Parse(m.Groups[2].Value);
			ServiceID = m.Groups[3].Value;
			FullBranchID = m.Groups[1].Value + "-" + m.Groups[2].Value;
		}

		/// <summary>
		/// Zero-pads the numbers: (42, 7, "x") gives 000042-0007-X. A corp number above six digits
		/// fails the pattern.
		/// </summary>
		public DestServ(int corpid, int branchid, string servid)
			:this(string.Format("{0:D06}-{1:D04}-{2}", corpid, branchid, servid.ToUpper())) {
		}

		public override string ToString() {
			return ID;
		}

		public void WriteAuthenTo(BufferStream bs, string secret) {
			// Whole seconds since a fixed local reference time.
			int time = (int)(DateTime.Now - new DateTime(2021, 01, 01)).TotalSeconds;
			int rand = Guid.NewGuid().GetHashCode();
			bs.Write(ID);
			bs.Write(time);
			bs.Write(rand);
			bs.Write(TunoHelper.SignData(ID, time, rand, secret));
		}

		public bool CheckAuthen(BufferStream bs, string secret) {
			int time = bs.ReadInt32();
			int rand = bs.ReadInt32();
			bool ok = TunoHelper.VerifyData(ID, time, rand, secret, bs.Buffer, bs.Offset + bs.Position, bs.Offset + bs.Length);
			if (!ok) {
				// The retry keeps the first 13 characters and lower-cases the rest, so
				// 123456-0007-ABC becomes 123456-0007-Abc. The ID is recorded whenever the first
				// check fails.
				string destID = ID.Substring(0, 13) + ID.Substring(13).ToLower();
				__obs_lst.Add(ID);
				ok = TunoHelper.VerifyData(destID, time, rand, secret, bs.Buffer, bs.Offset + bs.Position, bs.Offset + bs.Length);
			}
			// Skips the 16 bytes after time and rand, so the caller's next read starts past them.
			bs.Position += 16;
			return ok;
		}

		public static ConcurrentBag<string> __obs_lst { get; } = new ConcurrentBag<string>();
	}
}

/*
 * Exercises the xjson parser and writer and the xdic dictionary through asserted behavior: typed
 * getters, dotted-path queries, missing-key defaults, key order and error cases. Each test builds
 * its own data.
 */
using g;
using Xunit;

namespace Jalmevik.Tests.g
{
	public class XdicJsonTests
	{
		[Fact]
		public void ParsesANestedReplyReadsTypedValuesAndWritesItBackCompact()
		{
			string reply = "{\"code\":\"0000\",\"data\":{\"payStatus\":\"SUCCESS\",\"amount\":12.50,\"count\":3,\"paid\":true,\"time\":\"2024-05-06 07:08:09\"},\"items\":[{\"id\":1},{\"id\":2}],\"memo\":null,\"名称\":\"收银\"}";
			xdic d = xjson.to_object(reply) as xdic;

			// Uppercase "CODE" finds the parsed "code" key, so lookups are expected to ignore
			// case.
			Assert.Equal("0000", d.GetString("CODE"));
			xdic data = d["data"] as xdic;
			Assert.Equal(12.50m, data.GetDecimal("amount"));
			Assert.Equal(3, data.GetInt32("count"));
			Assert.Equal("12.50", data.GetString("amount"));
			Assert.Equal(new System.DateTime(2024, 5, 6, 7, 8, 9), data.GetDateTime("time"));
			Assert.Equal("SUCCESS", d.query("data.payStatus") as string);
			Assert.Equal(2, ((d["items"] as object[])[1] as xdic).GetInt32("id"));
			Assert.Null(d["memo"]);
			// A byte-exact round trip needs the writer to keep the trailing zero of 12.50, emit
			// null, and leave the non-ASCII key unescaped.
			Assert.Equal(reply, d.to_string());
		}

		[Fact]
		public void MissingKeysReadAsNullEmptyOrZero()
		{
			var d = new xdic("a", "1");
			Assert.Null(d["nope"]);
			Assert.Equal("", d.GetString("nope"));
			Assert.Equal(0m, d.GetDecimal("nope"));
			Assert.Equal(0, d.GetInt32("a.b"));
			Assert.Equal(System.DateTime.MinValue, d.GetDateTime("nope"));
			Assert.Null(d.query("a.b"));
			Assert.Equal("", new xdicstring()["nope"]);
			Assert.Equal(0m, new xdic("x", "abc").GetDecimal("x"));
		}

		[Fact]
		public void KeepsInsertionOrderAfterRemoveAndRename()
		{
			var d = new xdic("b", 1, "a", 2, "c", 3);
			// Removing "A" drops key "a", so the next assignment appends "a" at the end, not at
			// its old slot.
			d.Remove("A");
			d["a"] = "again";
			d.ren("b", "bb");
			// A false third argument leaves the key out, as the expected JSON shows.
			d.add("skipped", 1, false).add("z", new object[] { 1, "x", null }, true);
			Assert.Equal("{\"bb\":1,\"c\":3,\"a\":\"again\",\"z\":[1,\"x\",null]}", xjson.to_string(d));
			Assert.Equal(new[] { "bb", "c", "a", "z" }, d.Keys);
		}

		[Fact]
		public void InvalidJsonThrowsAndAnArrayIsNotAnObject()
		{
			Assert.ThrowsAny<System.Exception>(() => xjson.to_object("{'a':"));
			Assert.ThrowsAny<System.Exception>(() => xjson.to_object("{\"a\":1} x"));
			Assert.Null(xjson.to_dic("[1,2]"));
			// Single-quoted keys parse, and numbers come back as decimal.
			Assert.Equal(1m, xjson.to_dic("{'a':1}")["a"]);
			Assert.Equal("a\\\"b\\n", xjson.encode_string("a\"b\n"));
		}
	}
}

/*
 * Locker's per-name locks: a write lock excludes every other lock, read locks stack, and unlocking
 * an unlocked name throws. Each test uses its own name.
 */
using Xunit;

namespace Jalmevik.Tests.g
{
	public class LockerTests
	{
		[Fact]
		public void WriterExcludesReadersAndWritersReadersShare()
		{
			Assert.True(Locker.LockWrite("t1"));
			Assert.False(Locker.LockWrite("t1"));
			Assert.False(Locker.LockRead("t1"));
			Locker.UnlockWrite("t1");

			Assert.True(Locker.LockRead("t1"));
			Assert.True(Locker.LockRead("t1"));
			Assert.False(Locker.LockWrite("t1"));
			Locker.UnlockRead("t1");
			// Both reads must be released before a write lock succeeds.
			Locker.UnlockRead("t1");
			Assert.True(Locker.LockWrite("t1"));
			Locker.UnlockWrite("t1");
		}

		[Fact]
		public void UnlockingWhatIsNotLockedThrows()
		{
			Assert.ThrowsAny<System.Exception>(() => Locker.UnlockWrite("t2"));
			Assert.ThrowsAny<System.Exception>(() => Locker.UnlockRead("t2"));
		}
	}
}

/*
 * Grants named reader/writer locks without blocking. Each name maps to a writer flag and a reader
 * count, and every call reads and updates that map while holding a lock on the map. Acquire calls
 * return false instead of waiting, so callers retry until true and pair each success with the
 * matching unlock.
 */
using System;
using System.Collections.Generic;

namespace Jalmevik
{
    public static class Locker
    {
        /// <summary>
        /// Usage：
        /// try
        /// {
        /// while (!Locker.LockWrite(lockname)) { System.Threading.Thread.Sleep(0); }
        /// multi-thread-unsafe operations;
        /// }
        /// finally // or catch
        /// {
        /// Locker.UnlockWrite(lockname);
        /// }
        /// </summary>
        public static bool LockWrite(string lockname)
        {
            bool ret;
            lock (Lockers)
            {
                // Any existing entry means a reader or writer holds the name, so the write is
                // refused. An entry of {0,0} is not expected to be stored and throws.
                if (Lockers.ContainsKey(lockname))
                {
                    if (Lockers[lockname][0] == 0 && Lockers[lockname][1] == 0)
                    {
                        throw new Exception();
                    }
                    ret = false;
                }
                else
                {
                    // With {1,0}, LockRead returns false until UnlockWrite removes the entry.
                    Lockers.Add(lockname, new int[] { 1, 0 });
                    ret = true;
                }
            }
            return ret;
        }

        public static void UnlockWrite(string lockname)
        {
            lock (Lockers)
            {
                if (Lockers.ContainsKey(lockname))
                {
                    if (Lockers[lockname][0] == 1)
                    {
                        Lockers[lockname][0] = 0;
                    }
                    // Once the flag is cleared, the entry must be empty. Leftover readers throw.
                    if (Lockers[lockname][0] == 0 && Lockers[lockname][1] == 0)
                    {
                        Lockers.Remove(lockname);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
        }

        public static bool LockRead(string lockname)
        {
            bool ret;
            lock (Lockers)
            {
                if (Lockers.ContainsKey(lockname))
                {
                    // Readers share a name only while no writer holds it, so {0,2} becomes {0,3}.
                    if (Lockers[lockname][0] == 0)
                    {
                        Lockers[lockname][1]++;
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                }
                else
                {
                    Lockers.Add(lockname, new int[] { 0, 1 });
                    ret = true;
                }
            }
            return ret;
        }

        public static void UnlockRead(string lockname)
        {
            lock (Lockers)
            {
                if (Lockers.ContainsKey(lockname))
                {
                    // A call with no matching LockRead throws, so the count is never driven below
                    // zero.
                    if (Lockers[lockname][0] == 0 && Lockers[lockname][1] > 0)
                    {
                        Lockers[lockname][1]--;
                    }
                    else
                    {
                        throw new Exception();
                    }
                    // Removing the entry at zero lets a later LockWrite succeed, because LockWrite
                    // accepts only absent names.
                    if (Lockers[lockname][0] == 0 && Lockers[lockname][1] == 0)
                    {
                        Lockers.Remove(lockname);
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
        }

        /// <summary>
        /// Slot 0 is the writer flag (0 or 1), and slot 1 is the reader count.
        /// </summary>
        private static Dictionary<string, int[]> Lockers = new Dictionary<string, int[]>();
    }
}

// Stand-in for the database server, not the project's code.
// The native API's globals (ADO/IRIS.cs): one sorted tree per namespace and global name, shared by
// all sessions, in the server's collation as the client expects it (numbers before strings,
// numbers in numeric order, strings in code order); the lock table; the undo log of a session's
// transaction.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace StandInServer
{
    /// <summary>One subscript: a number (a numeric item, or a string in canonical number form) or a string.</summary>
    internal sealed class Sub : IComparable<Sub>
    {
        internal readonly bool IsNumber;
        internal readonly decimal Number;
        internal readonly string Text;

        private Sub(decimal n) { IsNumber = true; Number = n; }
        private Sub(string s) { Text = s; }

        /// <summary>null for null and "" (the start of an $ORDER walk).</summary>
        internal static Sub From(object v)
        {
            if (v == null) return null;
            if (v is long) return new Sub((long)v);
            if (v is decimal) return new Sub((decimal)v);
            if (v is double)
            {
                double d = (double)v;
                if (!double.IsNaN(d) && !double.IsInfinity(d) && Math.Abs(d) < 7.9e28) return new Sub((decimal)d);
                return new Sub(d.ToString("R", CultureInfo.InvariantCulture));
            }
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            if (s.Length == 0) return null;
            decimal n;
            if (decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out n) && Canonical(n) == s)
                return new Sub(n);
            return new Sub(s);
        }

        /// <summary>The server's canonical form of a number: no trailing zeros, no leading "0" before the point.</summary>
        internal static string Canonical(decimal n)
        {
            string s = (n / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
            if (s.StartsWith("0.", StringComparison.Ordinal)) return s.Substring(1);
            if (s.StartsWith("-0.", StringComparison.Ordinal)) return "-" + s.Substring(2);
            return s;
        }

        public int CompareTo(Sub o)
        {
            if (IsNumber != o.IsNumber) return IsNumber ? -1 : 1;
            return IsNumber ? Number.CompareTo(o.Number) : string.CompareOrdinal(Text, o.Text);
        }

        /// <summary>A string subscript goes back as a Unicode item: the client decodes an 8-bit item as bytes (IRIS.DecodeObject).</summary>
        internal void Write(ListWriter w)
        {
            if (IsNumber) NativeCodec.WriteNumber(w, Number);
            else NativeCodec.WriteUnicode(w, Text);
        }

        public override string ToString() { return IsNumber ? Canonical(Number) : "\"" + Text + "\""; }
    }

    /// <summary>A node: its value (the list item as the client sent it) and its children in collation order.</summary>
    internal sealed class GNode
    {
        internal byte[] Value;
        internal SortedDictionary<Sub, GNode> Kids;

        internal bool HasKids { get { return Kids != null && Kids.Count > 0; } }
        /// <summary>What the client's IsDefined reads: 0 none, 1 value, 10 children, 11 both.</summary>
        internal int Data { get { return (Value != null ? 1 : 0) + (HasKids ? 10 : 0); } }
    }

    /// <summary>All globals, per namespace and name. Every access holds Sync.</summary>
    internal static class NativeStore
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, Dictionary<string, GNode>> spaces = new Dictionary<string, Dictionary<string, GNode>>(StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, GNode> Space(string ns)
        {
            Dictionary<string, GNode> d;
            if (!spaces.TryGetValue(ns, out d)) spaces[ns] = d = new Dictionary<string, GNode>(StringComparer.Ordinal);
            return d;
        }

        internal static GNode Find(string ns, string g, Sub[] path)
        {
            GNode n;
            if (!Space(ns).TryGetValue(g, out n)) return null;
            foreach (Sub s in path)
                if (n.Kids == null || !n.Kids.TryGetValue(s, out n)) return null;
            return n;
        }

        internal static GNode Make(string ns, string g, Sub[] path)
        {
            Dictionary<string, GNode> d = Space(ns);
            GNode n;
            if (!d.TryGetValue(g, out n)) d[g] = n = new GNode();
            foreach (Sub s in path)
            {
                if (n.Kids == null) n.Kids = new SortedDictionary<Sub, GNode>();
                GNode k;
                if (!n.Kids.TryGetValue(s, out k)) n.Kids[s] = k = new GNode();
                n = k;
            }
            return n;
        }

        /// <summary>Takes the node (and its subtree) out of the tree, dropping ancestors left empty.</summary>
        internal static GNode Detach(string ns, string g, Sub[] path)
        {
            Dictionary<string, GNode> d = Space(ns);
            GNode root;
            if (!d.TryGetValue(g, out root)) return null;
            if (path.Length == 0)
            {
                d.Remove(g);
                return root;
            }
            List<GNode> chain = new List<GNode> { root };
            GNode n = root;
            foreach (Sub s in path)
            {
                if (n.Kids == null || !n.Kids.TryGetValue(s, out n)) return null;
                chain.Add(n);
            }
            chain[chain.Count - 2].Kids.Remove(path[path.Length - 1]);
            for (int i = chain.Count - 2; i >= 0 && chain[i].Data == 0; i--)
            {
                if (i == 0) d.Remove(g);
                else chain[i - 1].Kids.Remove(path[i - 1]);
            }
            return n;
        }

        /// <summary>Puts a detached node back at its place (the undo of a kill).</summary>
        internal static void Attach(string ns, string g, Sub[] path, GNode node)
        {
            if (path.Length == 0)
            {
                Space(ns)[g] = node;
                return;
            }
            Sub[] parent = new Sub[path.Length - 1];
            Array.Copy(path, parent, parent.Length);
            GNode p = Make(ns, g, parent);
            if (p.Kids == null) p.Kids = new SortedDictionary<Sub, GNode>();
            p.Kids[path[path.Length - 1]] = node;
        }

        /// <summary>Drops the node at path if it holds nothing, and the ancestors this leaves empty.</summary>
        internal static void Prune(string ns, string g, Sub[] path)
        {
            GNode n = Find(ns, g, path);
            if (n != null && n.Data == 0) Detach(ns, g, path);
        }

        /// <summary>The child after (or before) from among parent's children; null at the end.</summary>
        internal static KeyValuePair<Sub, GNode>? Next(GNode parent, Sub from, bool reverse)
        {
            if (parent == null || !parent.HasKids) return null;
            if (!reverse)
            {
                foreach (KeyValuePair<Sub, GNode> e in parent.Kids)
                    if (from == null || e.Key.CompareTo(from) > 0) return e;
            }
            else
            {
                KeyValuePair<Sub, GNode>? last = null;
                foreach (KeyValuePair<Sub, GNode> e in parent.Kids)
                {
                    if (from != null && e.Key.CompareTo(from) >= 0) break;
                    last = e;
                }
                return last;
            }
            return null;
        }
    }

    /// <summary>The lock table: who holds which node, exclusively or shared, how many times.</summary>
    internal static class NativeLocks
    {
        private sealed class Hold
        {
            internal int Job;
            internal string Ns, Global;
            internal Sub[] Path;
            internal int Exclusive, Shared;
        }

        private static readonly List<Hold> holds = new List<Hold>();

        private static bool Related(Sub[] a, Sub[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) if (a[i].CompareTo(b[i]) != 0) return false;
            return true;
        }

        private static bool Same(Hold h, string ns, string g, Sub[] path)
        {
            return h.Ns == ns && h.Global == g && h.Path.Length == path.Length && Related(h.Path, path);
        }

        /// <summary>Another job's lock on this node, an ancestor or a descendant keeps the lock from us.</summary>
        private static bool Blocked(int job, string ns, string g, Sub[] path, bool shared)
        {
            foreach (Hold h in holds)
                if (h.Job != job && h.Ns == ns && h.Global == g && Related(h.Path, path) && (h.Exclusive > 0 || !shared))
                    return true;
            return false;
        }

        /// <summary>Waits up to timeout seconds (for ever when negative); false when the lock was not granted.</summary>
        internal static bool Lock(int job, string ns, string g, Sub[] path, bool shared, int timeout)
        {
            lock (NativeStore.Sync)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(timeout);
                while (Blocked(job, ns, g, path, shared))
                {
                    if (timeout < 0) Monitor.Wait(NativeStore.Sync);
                    else
                    {
                        TimeSpan left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero) return false;
                        Monitor.Wait(NativeStore.Sync, left);
                    }
                }
                Hold hold = holds.Find(h => h.Job == job && Same(h, ns, g, path));
                if (hold == null) holds.Add(hold = new Hold { Job = job, Ns = ns, Global = g, Path = path });
                if (shared) hold.Shared++;
                else hold.Exclusive++;
                return true;
            }
        }

        internal static void Unlock(int job, string ns, string g, Sub[] path, bool shared)
        {
            lock (NativeStore.Sync)
            {
                Hold hold = holds.Find(h => h.Job == job && Same(h, ns, g, path));
                if (hold == null) return;
                if (shared && hold.Shared > 0) hold.Shared--;
                else if (!shared && hold.Exclusive > 0) hold.Exclusive--;
                if (hold.Shared == 0 && hold.Exclusive == 0) holds.Remove(hold);
                Monitor.PulseAll(NativeStore.Sync);
            }
        }

        internal static void ReleaseAll(int job)
        {
            lock (NativeStore.Sync)
            {
                holds.RemoveAll(h => h.Job == job);
                Monitor.PulseAll(NativeStore.Sync);
            }
        }
    }

    /// <summary>One change made inside a transaction, with what it replaced.</summary>
    internal sealed class Undo
    {
        internal string Ns, Global;
        internal Sub[] Path;
        internal byte[] OldValue;       // a set: the value before (null: none)
        internal GNode Killed;          // a kill: the subtree taken out
    }

    internal sealed partial class Session
    {
        private int tlevel;
        private readonly List<Undo> undo = new List<Undo>();
        private readonly List<int> tmarks = new List<int>();   // undo's length at each TSTART

        /// <summary>Sets (value null: removes) a node's value, logging the old one inside a transaction.</summary>
        internal void SetNode(string g, Sub[] path, byte[] value)
        {
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Make(Namespace, g, path);
                if (tlevel > 0) undo.Add(new Undo { Ns = Namespace, Global = g, Path = path, OldValue = n.Value });
                n.Value = value;
                if (value == null) NativeStore.Prune(Namespace, g, path);
            }
        }

        internal void KillNode(string g, Sub[] path)
        {
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Detach(Namespace, g, path);
                if (n != null && tlevel > 0) undo.Add(new Undo { Ns = Namespace, Global = g, Path = path, Killed = n });
            }
        }

        /// <summary>Undoes the logged changes back to the given length of the log, newest first.</summary>
        private void RollbackTo(int mark)
        {
            lock (NativeStore.Sync)
            {
                for (int i = undo.Count - 1; i >= mark; i--)
                {
                    Undo u = undo[i];
                    if (u.Killed != null)
                        NativeStore.Attach(u.Ns, u.Global, u.Path, u.Killed);
                    else
                    {
                        NativeStore.Make(u.Ns, u.Global, u.Path).Value = u.OldValue;
                        if (u.OldValue == null) NativeStore.Prune(u.Ns, u.Global, u.Path);
                    }
                }
                undo.RemoveRange(mark, undo.Count - mark);
            }
        }

        private void TStart()
        {
            tmarks.Add(undo.Count);
            tlevel++;
        }

        /// <summary>False when no transaction is open.</summary>
        private bool TCommit()
        {
            if (tlevel == 0) return false;
            tlevel--;
            tmarks.RemoveAt(tmarks.Count - 1);
            if (tlevel == 0) undo.Clear();
            return true;
        }

        /// <summary>All levels, or only the innermost one.</summary>
        private void TRollback(bool one)
        {
            if (tlevel == 0) return;
            int keep = one ? tmarks.Count - 1 : 0;
            RollbackTo(tmarks[keep]);
            tmarks.RemoveRange(keep, tmarks.Count - keep);
            tlevel = keep;
        }

        /// <summary>When the connection ends or is reset from the pool: an open transaction is rolled back, its locks released.</summary>
        private void CloseNative()
        {
            TRollback(false);
            NativeLocks.ReleaseAll(Job);
        }
    }
}

/*
 * Keeps a lasting order of compendium ids plus the set of collapsed ones, all behind one lock.
 * Every call that takes available ids first appends unseen ones to the end of the order through
 * Reconcile. Nothing ever removes an id, so an id that is absent for a while keeps its place until
 * it returns. Move reorders only among available ids that share the target's collapsed state.
 * Reset puts available ids back into the caller's order and leaves unavailable ones where they
 * are. Snapshot and FromEntries convert to and from the LayoutEntry lists that LayoutStore reads
 * and writes.
 */
using System;
using System.Collections.Generic;

namespace ReferToCompendium
{
    public sealed class LayoutState
    {
        private readonly object gate = new object();
        private readonly List<string> order = new List<string>();
        private readonly HashSet<string> collapsed = new HashSet<string>(StringComparer.Ordinal);

        public List<string> GetOrderedIds(IEnumerable<string> availableIds)
        {
            List<string> available = DistinctIds(availableIds);
            lock (gate)
            {
                Reconcile(available);
                HashSet<string> availableSet = new HashSet<string>(available, StringComparer.Ordinal);
                // The result follows the stored order, not the caller's: stored [a,b,c] with
                // available [c,a] returns [a,c].
                return order.FindAll(availableSet.Contains);
            }
        }

        public bool IsCollapsed(string id)
        {
            lock (gate)
            {
                // A null id is reported as not collapsed.
                return id != null && collapsed.Contains(id);
            }
        }

        public bool SetCollapsed(string id, bool value)
        {
            if (id == null || id.Length == 0)
                return false;

            lock (gate)
            {
                if (!value)
                    return collapsed.Remove(id);

                // Collapsing an id not yet in the order adds it, so Snapshot can record the flag;
                // expanding never adds. The return value is true only when the set changed.
                if (!order.Contains(id))
                    order.Add(id);
                return collapsed.Add(id);
            }
        }

        public bool Move(string id, int delta, IEnumerable<string> availableIds)
        {
            List<string> available = DistinctIds(availableIds);
            lock (gate)
            {
                Reconcile(available);
                if (delta == 0 || id == null || id.Length == 0)
                    return false;

                HashSet<string> availableSet = new HashSet<string>(available, StringComparer.Ordinal);
                if (!availableSet.Contains(id))
                    return false;

                bool targetCollapsed = collapsed.Contains(id);
                // group holds the indexes into order of the ids that move together: those that are
                // available and have the same collapsed state as id.
                List<int> group = new List<int>();
                for (int i = 0; i < order.Count; i++)
                {
                    if (!availableSet.Contains(order[i]) || collapsed.Contains(order[i]) != targetCollapsed)
                        continue;
                    group.Add(i);
                }

                int position = group.FindIndex(index => order[index] == id);
                if (position < 0)
                    return false;

                // Clamping is done in long so a delta near int.MaxValue cannot overflow. With 3
                // members and position 1, delta +5 gives destination 2 and delta -5 gives 0.
                int destination = (int)Math.Max(0L, Math.Min(group.Count - 1, (long)position + delta));
                if (position == destination)
                    return false;

                int step = destination > position ? 1 : -1;
                // Each member between position and destination shifts one slot toward position,
                // then id drops into destination. With group indexes [0,2,4] holding a,b,c, moving
                // a by +2 leaves b,c,a at those indexes, and whatever sits at 1 and 3 stays
                // untouched.
                for (int current = position; current != destination; current += step)
                    order[group[current]] = order[group[current + step]];
                order[group[destination]] = id;
                return true;
            }
        }

        public void Reset(IEnumerable<string> availableIds)
        {
            List<string> entries = DistinctIds(availableIds);
            lock (gate)
            {
                Reconcile(entries);
                HashSet<string> entrySet = new HashSet<string>(entries, StringComparer.Ordinal);

                // Slots held by available ids are refilled with entries in the caller's order:
                // order [x,b,y,a] with entries [a,b] becomes [x,a,y,b]. Reconcile has already put
                // every entry in order exactly once, so nextEntry never runs past entries.
                int nextEntry = 0;
                for (int i = 0; i < order.Count; i++)
                {
                    if (!entrySet.Contains(order[i]))
                        continue;
                    order[i] = entries[nextEntry++];
                }

                // Reset also expands every available id.
                foreach (string id in entries)
                    collapsed.Remove(id);
            }
        }

        internal List<LayoutEntry> Snapshot()
        {
            lock (gate)
            {
                List<LayoutEntry> entries = new List<LayoutEntry>(order.Count);
                foreach (string id in order)
                    entries.Add(new LayoutEntry { Id = id, Collapsed = collapsed.Contains(id) });
                return entries;
            }
        }

        internal static LayoutState FromEntries(List<LayoutEntry> entries)
        {
            LayoutState state = new LayoutState();
            foreach (LayoutEntry entry in entries)
            {
                // No checks are made here; LayoutStore validates entries for null, empty or
                // duplicate ids before calling.
                state.order.Add(entry.Id);
                if (entry.Collapsed)
                    state.collapsed.Add(entry.Id);
            }
            return state;
        }

        private void Reconcile(List<string> available)
        {
            // known starts from the current order, so repeated calls append only new ids, in the
            // order they are given.
            HashSet<string> known = new HashSet<string>(order, StringComparer.Ordinal);
            foreach (string id in available)
            {
                if (!known.Add(id))
                    continue;
                order.Add(id);
            }
        }

        private static List<string> DistinctIds(IEnumerable<string> ids)
        {
            if (ids == null)
                throw new ArgumentNullException("ids");

            List<string> result = new List<string>();
            HashSet<string> distinct = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in ids)
            {
                // Null, empty and repeated ids are dropped silently, and the first occurrence
                // wins.
                if (id == null || id.Length == 0 || !distinct.Add(id))
                    continue;
                result.Add(id);
            }
            return result;
        }
    }
}

/*
 * Builds and caches the field tree for a class id from a text table of depth-numbered rows, giving
 * the walker each field's type, name, fixed size and align flag. For holds Gate, so each class is
 * parsed once and the result is shared by all callers.
 */
using System;
using System.Collections.Generic;

namespace TrueFinalAscent
{
    // A node of a class blueprint - step by step the same tokens a type tree walks
    internal sealed class FinalAscentDiskNode
    {
        internal string Type;
        internal string Name;
        internal int Size;    // -1 for everything that's variable
        internal bool Align;

        /// <summary>
        /// Empty rather than null, so leaves iterate without checks.
        /// </summary>
        internal FinalAscentDiskNode[] Kids = new FinalAscentDiskNode[0];

        /// <summary>
        /// An array-shaped field holds an Array node first, and the walker reads that node's second
        /// child as the element type.
        /// </summary>
        internal bool IsVector { get { return Kids.Length > 0 && Kids[0].Type == "Array"; } }

        // One row per node: depth|type|name|size|align
        internal static FinalAscentDiskNode For(int classId)
        {
            lock (Gate)
            {
                FinalAscentDiskNode n;
                if (Built.TryGetValue(classId, out n)) return n;
                string table;
                if (!FinalAscentDiskTypes.Trees.TryGetValue(classId, out table))
                    throw new NotSupportedException("Class " + classId + " is in no blueprint");
                n = Parse(table);
                Built[classId] = n;
                return n;
            }
        }

        private static readonly Dictionary<int, FinalAscentDiskNode> Built = new Dictionary<int, FinalAscentDiskNode>();
        private static readonly object Gate = new object();

        private static FinalAscentDiskNode Parse(string table)
        {
            var rows = table.Split('\n');
            // Depth indexes these arrays, so a table must nest shallower than 64.
            var nodes = new FinalAscentDiskNode[64];
            // pending[d] gathers the children of the open node at depth d until a row at depth d
            // or shallower closes it.
            var pending = new List<FinalAscentDiskNode>[64];

            FinalAscentDiskNode root = null;
            int prevDepth = -1;
            foreach (var line in rows)
            {
                var f = line.Split('|');
                int depth = int.Parse(f[0]);
                var n = new FinalAscentDiskNode
                {
                    Type = f[1],
                    Name = f[2],
                    Size = int.Parse(f[3]),
                    Align = f[4] == "1",
                };
                // close everything this node is not nested in
                while (prevDepth >= depth)
                {
                    // For example, with rows 0 root, 1 a, 2 x, 1 b, reaching b closes x with no
                    // kids and a with [x], then b joins root's list.
                    nodes[prevDepth].Kids = pending[prevDepth].ToArray();
                    prevDepth--;
                }
                if (depth == 0) root = n;
                else pending[depth - 1].Add(n);
                prevDepth = depth;
                nodes[depth] = n;
                pending[depth] = new List<FinalAscentDiskNode>();
            }
            // Rows end with nodes still open, so they are closed down to the root.
            while (prevDepth >= 0)
            {
                nodes[prevDepth].Kids = pending[prevDepth].ToArray();
                prevDepth--;
            }
            return root;
        }
    }
}

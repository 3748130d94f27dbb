/*
 * Packs a list of path-to-value paint rows into a compact line-based text and reads it back.
 * Encode splits each path into a group path, a parent segment and a leaf tail. The parent is the
 * nearest "(Clone)" instance above the leaf, or else the leaf's own parent. Encode numbers each
 * distinct value and each distinct leaf-to-value combination, then writes value lines, pattern
 * lines, each group line with its parent lines, and finally the rows it could not split. A Reader
 * keeps values, patterns and the current group across lines, so lines must be read in the order
 * written; Decode feeds it each line and parses the lines it does not claim as "path|value".
 * SelfTest runs both forms on generated rows and compares what they decode to.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

// Paint rows travel as a table of values, a table of leaf patterns, and per group the parents
// that use each pattern. Rows that cannot be split that way travel as plain "path|value" lines.

internal static class FinalAscentPaintRows
{
    /// <summary>
    /// Follows the leading '%' on every coded line, which sets it apart from a plain row; inside a
    /// path it also separates a clone's instance number, as in "(Clone)#3".
    /// </summary>
    internal const char Mark = '#';

    /// <summary>
    /// Appends the coded lines to text and returns how many of each kind it wrote. Leaves keep row
    /// order within a parent, so for a repeated path the later row is expanded later on decode and
    /// wins.
    /// </summary>
    internal static Counts Encode(List<KeyValuePair<string, string>> rows, StringBuilder text)
    {
        Counts counts = new Counts { Rows = rows.Count };
        Dictionary<string, int> valueIds = new Dictionary<string, int>(StringComparer.Ordinal);
        List<string> valueList = new List<string>();
        Dictionary<string, Parent> parentPaths = new Dictionary<string, Parent>(StringComparer.Ordinal);
        Dictionary<string, List<Parent>> groupParents = new Dictionary<string, List<Parent>>(StringComparer.Ordinal);
        List<string> groupOrder = new List<string>();
        List<KeyValuePair<string, string>> plain = new List<KeyValuePair<string, string>>();

        foreach (KeyValuePair<string, string> row in rows)
        {
            string path = row.Key;
            int cut = path.LastIndexOf('/');
            if (cut > 0)
            {
                // Moved up to the nearest cloned instance above the leaf, if there is one.
                cut = RootEnd(path, cut);
            }
            // The group is everything before the parent segment. E.g. for
            // "Map/Props#0/Rock(Clone)#3/Mesh/LOD0", RootEnd moves the cut to just before "Mesh",
            // giving group "Map/Props#0", parent "Rock(Clone)#3" and leaf "Mesh/LOD0".
            int group = cut > 0 ? path.LastIndexOf('/', cut - 1) : -1;
            // Paths such as "Solo" or "Map/Lone" have no group segment, and a newline or bar in a
            // path would break the line format, so these rows travel plain.
            if (group <= 0 || path.IndexOf('\n') >= 0 || path.IndexOf('|') >= 0)
            {
                plain.Add(row);
                continue;
            }
            // Value ids count up from 0 in first-seen order and equal the index in valueList,
            // which is how the value lines are numbered.
            if (!valueIds.TryGetValue(row.Value, out int valueId))
            {
                valueId = valueList.Count;
                valueIds[row.Value] = valueId;
                valueList.Add(row.Value);
            }
            string parentPath = path.Substring(0, cut);
            // Only the first row of a parent path creates its Parent and files it under its group,
            // so groups and their parents are both kept in first-seen order.
            if (!parentPaths.TryGetValue(parentPath, out Parent parent))
            {
                parent = new Parent { Name = path.Substring(group + 1, cut - group - 1) };
                parentPaths[parentPath] = parent;
                string groupPath = path.Substring(0, group);
                if (!groupParents.TryGetValue(groupPath, out List<Parent> onGroup))
                {
                    onGroup = new List<Parent>();
                    groupParents[groupPath] = onGroup;
                    groupOrder.Add(groupPath);
                }
                onGroup.Add(parent);
            }
            // The tail may contain slashes when the cut moved up to a clone, and is empty when the
            // path ends in a slash.
            parent.Leaves.Add(new KeyValuePair<string, int>(path.Substring(cut + 1), valueId));
        }

        for (int i = 0; i < valueList.Count; i++)
        {
            // Values are written first so every id is known before a pattern line names it; each
            // value runs to the line end and may itself contain bars.
            text.Append('%').Append(Mark).Append('v').Append(i).Append('|').Append(valueList[i]).Append('\n');
        }
        // The same combination on many trunks travels once.
        Dictionary<string, int> patternIds = new Dictionary<string, int>(StringComparer.Ordinal);
        StringBuilder key = new StringBuilder(64);
        foreach (string groupPath in groupOrder)
        {
            foreach (Parent parent in groupParents[groupPath])
            {
                key.Length = 0;
                foreach (KeyValuePair<string, int> leaf in parent.Leaves)
                {
                    key.Append('|').Append(leaf.Key).Append('|').Append(leaf.Value);
                }
                // Two parents share a pattern only when they hold the same leaves, in the same
                // order, with the same value ids; the signature also forms the rest of the pattern
                // line.
                string signature = key.ToString();
                // On a hit the existing id lands straight in parent.Pattern; on a miss the next
                // free id is taken and the pattern line is written at once.
                if (!patternIds.TryGetValue(signature, out parent.Pattern))
                {
                    parent.Pattern = patternIds.Count;
                    patternIds[signature] = parent.Pattern;
                    text.Append('%').Append(Mark).Append('p').Append(parent.Pattern).Append(signature).Append('\n');
                }
            }
        }
        // Written after every pattern, so each r line names a pattern the Reader already holds;
        // each g line sets the group for the r lines after it.
        foreach (string groupPath in groupOrder)
        {
            text.Append('%').Append(Mark).Append('g').Append(groupPath).Append('\n');
            foreach (Parent parent in groupParents[groupPath])
            {
                // The group path travels once instead of once per parent under it.
                text.Append('%').Append(Mark).Append('r').Append(parent.Name).Append('|').Append(parent.Pattern).Append('\n');
            }
        }
        // Plain rows lack the Mark after '%', which is how the Reader declines them.
        foreach (KeyValuePair<string, string> row in plain)
        {
            text.Append('%').Append(row.Key).Append('|').Append(row.Value).Append('\n');
        }

        counts.Values = valueList.Count;
        counts.Patterns = patternIds.Count;
        counts.Groups = groupOrder.Count;
        // Each distinct parent path becomes one r line.
        counts.Parents = parentPaths.Count;
        counts.Plain = plain.Count;
        return counts;
    }

    // Walks up from the leaf to the nearest segment named "...(Clone)" or "...(Clone)#N" and
    // returns the cut right after it; without such a segment the leaf cut stands.
    private static int RootEnd(string path, int leafCut)
    {
        for (int cut = leafCut; cut > 0;)
        {
            // The current segment runs from after this slash up to cut; parent is -1 for the first
            // segment.
            int parent = path.LastIndexOf('/', cut - 1);
            int end = cut;
            // Searches only inside the current segment, from its last character back.
            int hash = path.LastIndexOf(Mark, cut - 1, cut - parent - 1);
            // A '#' counts as an instance suffix only with at least one character before it and
            // only digits after it; then the segment is tested without it, so "Props#0" is tested
            // as "Props".
            if (hash > parent + 1 && hash < cut - 1)
            {
                bool instance = true;
                for (int i = hash + 1; instance && i < cut; i++)
                {
                    instance = path[i] >= '0' && path[i] <= '9';
                }
                if (instance)
                {
                    end = hash;
                }
            }
            // The segment must end in "(Clone)"; the cut returned lies after the whole segment, so
            // any "#N" stays in the parent name.
            if (end - parent - 1 >= 7 && string.CompareOrdinal(path, end - 7, "(Clone)", 0, 7) == 0)
            {
                return cut;
            }
            if (parent < 0)
            {
                break;
            }
            // A segment that is not a clone moves the search one slash up.
            cut = parent;
        }
        // E.g. "Map/A:b/C#1/" has no clone segment, so the leaf cut stands and the leaf is empty.
        return leafCut;
    }

    // Builds sample rows and checks that both the plain and the compact form decode into
    // exactly the same assignment, and that the compact form is small enough.
    internal static List<string> SelfTest()
    {
        List<string> report = new List<string>();
        string[] combinations = { "0:M_Rock_Volcano", "0:M_Rock_Volcano|1:M_Lava", "1:M_Moss", "0:M_Rock (x)#2", "2:M_Bark" };
        List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
        // A fixed seed for the linear congruential step, so every run builds the same rows.
        uint state = 0x2545F491;
        for (int biome = 0; biome < 4; biome++)
        {
            // "Props#N" carries a "#N" suffix on a segment that is not a clone, which RootEnd must
            // not take as a root.
            string biomePath = "Map/Biome_" + biome + "/Segment~" + biome + "/Props#" + biome;
            for (int trunk = 0; trunk < 300; trunk++)
            {
                state = state * 1664525 + 1013904223;
                string combination = combinations[(state >> 24) % combinations.Length];
                // Trunk 0 has a bare "(Clone)" segment and the others "(Clone)#N", so both
                // instance forms are covered.
                string rootPath = biomePath + "/RockFinal(Clone)" + (trunk == 0 ? "" : "#" + trunk);
                int children = 1 + (int)((state >> 16) % 3);
                for (int child = 0; child < children; child++)
                {
                    // The third child always takes combinations[2], so some parents differ only in
                    // their last leaf.
                    rows.Add(new KeyValuePair<string, string>(rootPath + "/LOD" + child, child == 2 ? combinations[2] : combination));
                }
                // Deeper leaves and a nested clone on every 50th trunk.
                if (trunk % 50 == 7)
                {
                    // "Mesh" is not a clone, so this leaf rises to the trunk as "Mesh/LOD0".
                    // "Decor(Clone)#1" becomes its own parent for LOD1, while the row for
                    // "Decor(Clone)#1" itself is a leaf of the trunk.
                    rows.Add(new KeyValuePair<string, string>(rootPath + "/Mesh/LOD0", combinations[4]));
                    rows.Add(new KeyValuePair<string, string>(rootPath + "/Decor(Clone)#1/LOD1", combinations[1]));
                    rows.Add(new KeyValuePair<string, string>(rootPath + "/Decor(Clone)#1", combinations[0]));
                }
            }
        }
        // Rows without a parent to group under, or with an empty leaf.
        rows.Add(new KeyValuePair<string, string>("Map/Lone", combinations[1]));
        rows.Add(new KeyValuePair<string, string>("Solo", combinations[0]));
        // Encoded under group "Map/A:b" with an empty leaf, so only the two rows above it travel
        // plain.
        rows.Add(new KeyValuePair<string, string>("Map/A:b/C#1/", combinations[3]));
        // A path that repeats an earlier one; the later row decides.
        rows.Add(new KeyValuePair<string, string>("Map/Biome_0/Segment~0/Props#0/RockFinal(Clone)#3/LOD0", combinations[4]));

        // The plain form of the same rows, for the size comparison.
        StringBuilder plainSent = new StringBuilder();
        foreach (KeyValuePair<string, string> row in rows)
        {
            plainSent.Append('%').Append(row.Key).Append('|').Append(row.Value).Append('\n');
        }

        StringBuilder text = new StringBuilder();
        Counts counts = Encode(rows, text);
        Dictionary<string, string> direct = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> row in rows)
        {
            // Later rows overwrite earlier ones, giving the assignment both decodes must
            // reproduce.
            direct[row.Key] = row.Value;
        }
        // The plain text exercises Decode's fallback parse, the compact text its Reader.
        int decodedPlain = Decode(plainSent.ToString(), out Dictionary<string, string> fromPlain);
        int decodedText = Decode(text.ToString(), out Dictionary<string, string> fromText);

        bool samePlain = Same(direct, fromPlain);
        bool sameText = Same(direct, fromText);
        report.Add((samePlain && decodedPlain == rows.Count ? "ok" : "FAIL") + $" paint rows plain: {decodedPlain} of {rows.Count} renderers, assignment {(samePlain ? "identical" : "differs")}");
        report.Add((sameText && decodedText == rows.Count ? "ok" : "FAIL") + $" paint rows compact: {decodedText} of {rows.Count} renderers, assignment {(sameText ? "identical" : "differs")}, " +
            $"{counts.Values} values, {counts.Patterns} patterns, {counts.Groups} groups, {counts.Parents} parents, {counts.Plain} plain");
        // The compact text must be less than a third of the plain text.
        bool small = text.Length * 3 < plainSent.Length;
        // Expects exactly the two parentless rows to travel plain and every sample combination to
        // reach the value table.
        report.Add((small && counts.Plain == 2 && counts.Values == combinations.Length ? "ok" : "FAIL") + $" paint rows compact size: {text.Length} vs {plainSent.Length} chars, plain rows {counts.Plain}");
        return report;
    }

    private static int Decode(string text, out Dictionary<string, string> paint)
    {
        paint = new Dictionary<string, string>(StringComparer.Ordinal);
        Reader reader = new Reader();
        List<KeyValuePair<string, int>> expanded = new List<KeyValuePair<string, int>>();
        int seen = 0;
        // Lines not starting with '%' are skipped, including the empty piece after the final
        // newline.
        foreach (string raw in text.Split('\n'))
        {
            if (raw.Length == 0 || raw[0] != '%')
            {
                continue;
            }
            expanded.Clear();
            string line = raw.Substring(1);
            // Read claims every coded line, even one it ignores, so such lines never fall through
            // to the plain parse; only r lines add entries.
            if (reader.Read(line, expanded))
            {
                foreach (KeyValuePair<string, int> entry in expanded)
                {
                    // An unknown value id yields a null value.
                    paint[entry.Key] = reader.TailOf(entry.Value);
                    // Counts every entry, repeated paths included, so it can match rows.Count
                    // while the dictionary holds fewer keys.
                    seen++;
                }
                continue;
            }
            // Splits at the first bar, so the value may contain further bars.
            int plain = line.IndexOf('|');
            if (plain >= 0)
            {
                paint[line.Substring(0, plain)] = line.Substring(plain + 1);
                seen++;
            }
        }
        return seen;
    }

    private static bool Same(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        // Equal counts plus every key of a found in b with an equal string make the two maps
        // equal.
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (KeyValuePair<string, string> one in a)
        {
            if (!b.TryGetValue(one.Key, out string other) || other != one.Value)
            {
                return false;
            }
        }
        return true;
    }

    internal struct Counts { internal int Rows, Values, Patterns, Groups, Parents, Plain; }

    /// <summary>
    /// Pattern is filled in by the pattern pass; Leaves hold the leaf tail and the value id in row
    /// order.
    /// </summary>
    private sealed class Parent
    {
        internal string Name;
        internal int Pattern;
        internal readonly List<KeyValuePair<string, int>> Leaves = new List<KeyValuePair<string, int>>(4);
    }

    // Reads the coded lines one by one; ids refer to values and patterns read earlier.
    internal sealed class Reader
    {
        private readonly Dictionary<int, string> _values = new Dictionary<int, string>();
        private readonly Dictionary<int, KeyValuePair<string, int>[]> _patterns = new Dictionary<int, KeyValuePair<string, int>[]>();
        /// <summary>
        /// The path from the last g line, applied to each r line until the next g line; r lines
        /// before any g line are ignored.
        /// </summary>
        private string _group;

        internal string TailOf(int value)
        {
            return _values.TryGetValue(value, out string tail) ? tail : null;
        }

        internal bool Read(string line, List<KeyValuePair<string, int>> into)
        {
            // Without the Mark this is not a coded line, and false lets the caller parse it as a
            // plain row.
            if (line.Length < 2 || line[0] != Mark)
            {
                return false;
            }
            switch (line[1])
            {
                case 'v':
                {
                    int end = line.IndexOf('|');
                    // The id must be digits only; otherwise no value is stored, but the line still
                    // counts as read.
                    if (end > 2 && int.TryParse(line.Substring(2, end - 2), NumberStyles.None, CultureInfo.InvariantCulture, out int id))
                    {
                        _values[id] = line.Substring(end + 1);
                    }
                    return true;
                }
                case 'p':
                {
                    string[] parts = line.Split('|');
                    // A pattern is its id followed by leaf/value pairs, so a valid line splits
                    // into an odd number of parts; "#p2|LOD0|0|LOD1|3" gives two leaves.
                    if (!int.TryParse(parts[0].Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out int id) || parts.Length % 2 == 0)
                    {
                        return true;
                    }
                    KeyValuePair<string, int>[] leaves = new KeyValuePair<string, int>[(parts.Length - 1) / 2];
                    for (int i = 0; i < leaves.Length; i++)
                    {
                        if (!int.TryParse(parts[2 + 2 * i], NumberStyles.None, CultureInfo.InvariantCulture, out int value))
                        {
                            // One bad value id drops the whole pattern, so r lines naming it add
                            // nothing.
                            return true;
                        }
                        leaves[i] = new KeyValuePair<string, int>(parts[1 + 2 * i], value);
                    }
                    _patterns[id] = leaves;
                    return true;
                }
                case 'g':
                    _group = line.Substring(2);
                    return true;
                case 'r':
                {
                    // The last bar, because the pattern id holds none and a parent name may.
                    int end = line.LastIndexOf('|');
                    // The parent name lies between the kind letter and the last bar.
                    if (_group == null || end < 2 || !int.TryParse(line.Substring(end + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int id) || !_patterns.TryGetValue(id, out KeyValuePair<string, int>[] leaves))
                    {
                        return true;
                    }
                    // E.g. group "Map/Props#0", parent "Rock(Clone)#3" and leaf "LOD0" give
                    // "Map/Props#0/Rock(Clone)#3/LOD0".
                    string prefix = _group + "/" + line.Substring(2, end - 2) + "/";
                    foreach (KeyValuePair<string, int> leaf in leaves)
                    {
                        into.Add(new KeyValuePair<string, int>(prefix + leaf.Key, leaf.Value));
                    }
                    return true;
                }
                default:
                    // An unknown kind letter leaves the line to the plain parse.
                    return false;
            }
        }
    }
}

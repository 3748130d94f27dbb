/*
 * Decodes or steps over an object's bytes by following its blueprint, reading each field in order
 * and padding to four bytes where a node, or the Array node under a vector, is flagged. Value
 * builds plain values: numbers, strings, byte arrays, object arrays and maps keyed by field name,
 * handing vectors with an aligned element to Array. Skip and SkipArray follow the same order
 * without building anything, and FixedSize lets them jump over vectors of fixed-width elements in
 * one step. Skip must advance exactly as Value would, because ShaderName reads a field straight
 * after skipping its predecessors.
 */
using System;
using System.Collections.Generic;

namespace TrueFinalAscent
{
    // What a type tree contains - step by step the same tokens the tree walks
    internal static class FinalAscentDiskWalk
    {
        /// <summary>
        /// Zero marks a type that is not a fixed-width primitive; Value, Skip and FixedSize all
        /// branch on it.
        /// </summary>
        private static int PrimitiveSize(string type)
        {
            switch (type)
            {
                case "SInt8": case "UInt8": case "char": case "bool":
                    return 1;
                case "short": case "SInt16": case "UInt16": case "unsigned short":
                    return 2;
                case "int": case "SInt32": case "UInt32": case "unsigned int": case "float":
                case "Type*":
                    return 4;
                case "long long": case "SInt64": case "UInt64": case "unsigned long long":
                case "double": case "FileSize":
                    return 8;
            }
            return 0;
        }

        private static object Primitive(string type, FinalAscentDiskReader r)
        {
            // Widths up to 16 bits box as int, unsigned 32-bit and Type* as long so large values
            // stay positive, and 64-bit types as long.
            switch (type)
            {
                case "SInt8": return (int)unchecked((sbyte)r.U8());
                case "UInt8": case "char": return (int)r.U8();
                case "bool": return r.Bool();
                case "short": case "SInt16": return (int)r.Int16();
                case "UInt16": case "unsigned short": return (int)unchecked((ushort)r.Int16());
                case "int": case "SInt32": return r.Int32();
                case "unsigned int": case "UInt32": case "Type*": return (long)r.UInt32();
                case "long long": case "SInt64": return r.Int64();
                case "unsigned long long": case "UInt64": case "FileSize": return r.Int64();
                case "float": return r.Single();
                case "double": return r.Double();
            }
            return null;
        }

        // Moves past one node and gives it back as plain values
        internal static object Value(FinalAscentDiskNode n, FinalAscentDiskReader r)
        {
            bool align = n.Align;
            object result;

            // Primitives are tried first, so a type name listed in PrimitiveSize is never treated
            // as a record.
            if (PrimitiveSize(n.Type) > 0)
            {
                result = Primitive(n.Type, r);
            }
            else if (n.Type == "string")
            {
                result = r.AlignedString();
            }
            else if (n.Type == "TypelessData")
            {
                // A 32-bit count, then that many raw bytes, with no padding unless the node is
                // flagged.
                int length = r.Int32();
                result = r.Bytes(length);
            }
            else if (n.Type == "pair")
            {
                object first = Value(n.Kids[0], r);
                object second = Value(n.Kids[1], r);
                // A pair becomes a two-element object array, first then second.
                result = new object[] { first, second };
            }
            else if (n.IsVector)
            {
                // The Array child's flag pads after the whole vector, like the vector's own flag.
                if (n.Kids[0].Align) align = true;
                int size = r.Int32();
                if (size < 0) throw new System.IO.InvalidDataException("negative length in blueprint " + n.Name);
                // The count is read directly above, so the Array node's first child is never
                // walked; its second child describes each element.
                var element = n.Kids[0].Kids[1];

                // An aligned element goes to Array. An unaligned byte or char element comes back
                // as one byte array, so a count of 3 reads 3 bytes. Anything else becomes a list
                // of decoded values.
                if (element.Align) result = Array(element, r, size);
                else if (element.Type == "UInt8" || element.Type == "char") result = r.Bytes(size);
                else
                {
                    var list = new object[size];
                    for (int i = 0; i < size; i++) list[i] = Value(element, r);
                    result = list;
                }
            }
            else
            {
                // Any other type is a record: each child is read in order and keyed by name, so a
                // repeated name keeps the last value.
                var map = new Dictionary<string, object>(n.Kids.Length);
                foreach (var kid in n.Kids) map[kid.Name] = Value(kid, r);
                result = map;
            }

            // Padding comes after the value; for example, a bool at 0 leaves Pos at 1, or at 4
            // when aligned.
            if (align) r.Align();
            return result;
        }

        // An array whose element type aligns itself
        private static object Array(FinalAscentDiskNode sub, FinalAscentDiskReader r, int size)
        {
            bool align = sub.Align;
            object result;
            // Byte-wide element types, SInt8 included, come back as one byte array.
            if (sub.Type == "UInt8" || sub.Type == "char" || sub.Type == "SInt8")
            {
                result = r.Bytes(size);
            }
            else if (PrimitiveSize(sub.Type) > 0)
            {
                var list = new object[size];
                for (int i = 0; i < size; i++) list[i] = Primitive(sub.Type, r);
                result = list;
            }
            else if (sub.Type == "string")
            {
                var list = new object[size];
                for (int i = 0; i < size; i++) list[i] = r.AlignedString();
                result = list;
            }
            else if (sub.Type == "TypelessData")
            {
                var list = new object[size];
                for (int i = 0; i < size; i++) list[i] = r.Bytes(r.Int32());
                result = list;
            }
            else if (sub.IsVector)
            {
                // A vector of vectors: each inner vector carries its own count, and its element
                // type decides between Array and Value.
                if (sub.Kids[0].Align) align = true;
                var elementType = sub.Kids[0].Kids[1];
                var list = new object[size];
                for (int i = 0; i < size; i++)
                {
                    int length = r.Int32();
                    if (elementType.Align)
                    {
                        list[i] = Array(elementType, r, length);
                    }
                    else
                    {
                        var inner = new object[length];
                        for (int j = 0; j < length; j++) inner[j] = Value(elementType, r);
                        list[i] = inner;
                    }
                }
                result = list;
            }
            else
            {
                // Records in the array become one field map per element.
                var list = new object[size];
                for (int i = 0; i < size; i++)
                {
                    var map = new Dictionary<string, object>(sub.Kids.Length);
                    foreach (var kid in sub.Kids) map[kid.Name] = Value(kid, r);
                    list[i] = map;
                }
                result = list;
            }
            // The element's padding is applied once, after all elements.
            if (align) r.Align();
            return result;
        }

        // Never materialises - the level meshes are megabytes of floats nobody compares
        internal static void Skip(FinalAscentDiskNode n, FinalAscentDiskReader r)
        {
            bool align = n.Align;
            int size = PrimitiveSize(n.Type);
            if (size > 0)
            {
                r.Skip(size);
            }
            else if (n.Type == "string")
            {
                // The length is clamped at zero, so a negative prefix moves nothing; then the
                // string's padding is consumed as AlignedString would.
                r.Skip(Math.Max(r.Int32(), 0));
                r.Align();
            }
            else if (n.Type == "TypelessData")
            {
                r.Skip(Math.Max(r.Int32(), 0));
            }
            else if (n.Type == "pair")
            {
                Skip(n.Kids[0], r);
                Skip(n.Kids[1], r);
            }
            else if (n.IsVector)
            {
                if (n.Kids[0].Align) align = true;
                var count = r.Int32();
                var element = n.Kids[0].Kids[1];
                // Aligned elements go to SkipArray. Unaligned ones of fixed width are jumped over
                // at once, so 1000 elements of three floats move 12000 bytes. The rest are skipped
                // one by one.
                if (element.Align) SkipArray(element, r, count);
                else
                {
                    int fixedSize = FixedSize(element);
                    if (fixedSize > 0) r.Skip(fixedSize * count);
                    else
                    {
                        for (int i = 0; i < count; i++) Skip(element, r);
                    }
                }
            }
            else
            {
                foreach (var kid in n.Kids) Skip(kid, r);
            }
            if (align) r.Align();
        }

        private static void SkipArray(FinalAscentDiskNode sub, FinalAscentDiskReader r, int size)
        {
            bool align = sub.Align;
            int fixedSize = PrimitiveSize(sub.Type);
            // Primitive elements are jumped over together, size times width.
            if (fixedSize > 0) r.Skip(fixedSize * size);
            else if (sub.Type == "string")
            {
                for (int i = 0; i < size; i++)
                {
                    r.Skip(Math.Max(r.Int32(), 0));
                    r.Align();
                }
            }
            else if (sub.Type == "TypelessData")
            {
                for (int i = 0; i < size; i++) r.Skip(Math.Max(r.Int32(), 0));
            }
            else if (sub.IsVector)
            {
                if (sub.Kids[0].Align) align = true;
                var element = sub.Kids[0].Kids[1];
                for (int i = 0; i < size; i++)
                {
                    int length = r.Int32();
                    if (element.Align) SkipArray(element, r, length);
                    else
                    {
                        for (int j = 0; j < length; j++) Skip(element, r);
                    }
                }
            }
            else
            {
                // Records are skipped field by field for each element, with no fixed-size shortcut
                // here.
                for (int i = 0; i < size; i++)
                    foreach (var kid in sub.Kids) Skip(kid, r);
            }
            // As in Array, the padding comes once after the whole run.
            if (align) r.Align();
        }

        // Bytes a node takes when nothing depends on the data - 0 when it does
        private static int FixedSize(FinalAscentDiskNode n)
        {
            // An aligned node's padding depends on its position, so it never counts as fixed.
            if (n.Align) return 0;
            int size = PrimitiveSize(n.Type);
            if (size > 0) return size;
            // Vectors, strings, raw data and leaves of a non-primitive type depend on the data.
            if (n.IsVector || n.Type == "string" || n.Type == "TypelessData" || n.Kids.Length == 0) return 0;
            int total = 0;
            foreach (var kid in n.Kids)
            {
                // One variable field makes the whole record variable; otherwise the widths add up,
                // so three floats give 12.
                int s = FixedSize(kid);
                if (s == 0) return 0;
                total += s;
            }
            return total;
        }
    }
}

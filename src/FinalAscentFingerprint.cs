using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>
    /// Checks before patching whether the vanilla method still has the shape we were developed for.
    ///
    /// <para>Two independent facts. The <b>exact</b> hash covers the raw IL bytes. The <b>shape</b>
    /// is normalised first, so it compares what the method does and not how the metadata tokens
    /// are numbered.</para>
    ///
    /// <para>Where only the shape matches, Assembly-CSharp was rewritten by a patcher and
    /// the method itself is unchanged - the mod logs that and keeps going. Nothing is written
    /// to disk.</para>
    /// </summary>
    internal static class FinalAscentFingerprint
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Results are cached per method for the lifetime of the process, failures included, so a
        /// method that failed once is never checked again and logs its warning only once.
        /// </summary>
        private static readonly Dictionary<MethodBase, bool> Known = new();

        // One table per opcode length over the last byte (FE as prefix for the two-byte ones).
        // Because the opcode determines the operand type of IL, the walk through the
        // instructions is exact to the byte.
        private static OpCode[] _oneByte;
        /// <summary>
        /// Both tables stay null until Table() fills them on the first Shape call.
        /// </summary>
        private static OpCode[] _twoByte;

        /// <summary>
        /// Compares the body of a method with the expected exact hash and shape hash.
        /// Cached per method.
        /// </summary>
        internal static bool Matches(MethodBase method, uint expected, uint shape)
        {
            if (method == null) return false;
            // A cached false is returned just like a cached true, so the check and its log line
            // run once per method.
            if (Known.TryGetValue(method, out bool ok)) return ok;

            try
            {
                byte[] il = method.GetMethodBody()?.GetILAsByteArray();
                uint exact = Hash(il);
                // A null body hashes to the FNV offset basis, so the il null test is what keeps a
                // body-less method from matching an expected value that happens to equal that
                // basis.
                ok = il != null && exact == expected;

                if (!ok && il != null)
                {
                    // The slower token-resolving walk only runs when the raw bytes differ.
                    uint norm = Shape(method, il);
                    ok = norm == shape;
                    if (ok)
                    {
                        // Same code, different token numbering.
                        Plugin.Log.LogInfo(
                            $"{Tag} {method.DeclaringType?.Name}.{method.Name}: tokens renumbered (0x{exact:X8}) but " +
                            "the shape matches - Assembly-CSharp was rewritten by a patcher, the method itself is unchanged.");
                    }
                    else
                    {
                        Plugin.Log.LogWarning(
                            $"{Tag} {method.DeclaringType?.Name}.{method.Name} has changed (0x{exact:X8} instead of " +
                            $"0x{expected:X8}, shape 0x{norm:X8} instead of 0x{shape:X8}) - vanilla stays in charge here until the mod catches up.");
                    }
                }
                else if (!ok)
                {
                    // Only here: the method carries no body (abstract, extern).
                    Plugin.Log.LogWarning($"[FinalAscent] {method.DeclaringType?.Name}.{method.Name} has no IL body - vanilla stays in charge here.");
                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown from Shape on truncated IL, counts as a
                // mismatch and is cached as such.
                ok = false;
                Plugin.Log.LogWarning($"[FinalAscent] Fingerprint of {method.Name} unreadable: {e.Message}");
            }

            Known[method] = ok;
            return ok;
        }

        /// <summary>FNV-1a over the raw bytes.</summary>
        private static uint Hash(byte[] il)
        {
            // FNV-1a 32-bit offset basis; Feed uses the matching prime 16777619.
            uint h = 2166136261u;
            if (il == null) return h;
            foreach (byte b in il) h = Feed(h, b);
            return h;
        }

        /// <summary>
        /// Token-independent fingerprint of a method body.
        ///
        /// <para>Walks the IL via the opcode tables. Every token operand is <b>named</b> - by
        /// what it refers to, not by its number: a string literal by its content, a type by
        /// its name, a member by declaring type and name. Local signatures count only as "sig".
        /// Generic arguments of the declaring type and method are passed on when resolving.</para>
        ///
        /// <para>All other operand bytes, branch offsets included, are hashed as they are.</para>
        /// </summary>
        internal static uint Shape(MethodBase method, byte[] il)
        {
            // Fills the opcode tables on first use.
            Table();
            // Generic arguments are passed on so ResolveMember can resolve tokens that refer to
            // generic parameters of the type or method.
            var declared = method.DeclaringType != null && method.DeclaringType.IsGenericType
                         ? method.DeclaringType.GetGenericArguments() : null;
            Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;

            uint h = 2166136261u;
            int i = 0;
            while (i < il.Length)
            {
                OpCode oc;
                // 0xFE is the prefix of every two-byte opcode; a trailing lone 0xFE falls through
                // to the one-byte table.
                if (il[i] == 0xFE && i + 1 < il.Length)
                {
                    oc = _twoByte[il[i + 1]];
                    h = Feed(Feed(h, il[i]), il[i + 1]);
                    i += 2;
                }
                else
                {
                    // An unused byte value yields a default OpCode, and its operand type then
                    // decides how far the walk skips.
                    oc = _oneByte[il[i]];
                    h = Feed(h, il[i]);
                    i++;
                }

                int len;
                switch (oc.OperandType)
                {
                    case OperandType.InlineNone:
                        len = 0;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        len = 1;
                        break;
                    case OperandType.InlineVar:
                        len = 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        len = 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count followed by that many 4-byte targets;
                        // for example a count of 3 takes 4 + 12 = 16 bytes.
                        len = 4 + 4 * BitConverter.ToInt32(il, i);
                        break;
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineString:
                    case OperandType.InlineSig:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                    {
                        int tok = BitConverter.ToInt32(il, i);
                        // The token is replaced by its name, so the same reference hashes the same
                        // even when its token number differs.
                        h = Feed(h, NameOf(method.Module, oc.OperandType, tok, declared, methodArgs));
                        i += 4;
                        // continue skips the raw byte feed below, because the four token bytes
                        // were already consumed.
                        continue;
                    }
                    // These operand types all take 4 bytes, and anything not listed above falls
                    // here too.
                    default: // InlineBrTarget, InlineI, ShortInlineR
                        len = 4;
                        break;
                }

                // Bounded by the array length, so a truncated operand at the end is hashed only as
                // far as it exists.
                for (int k = 0; k < len && i + k < il.Length; k++) h = Feed(h, il[i + k]);
                i += len;
            }
            return h;
        }

        private static string NameOf(System.Reflection.Module module, OperandType kind, int token,
                                     Type[] typeArgs, Type[] methodArgs)
        {
            try
            {
                if (kind == OperandType.InlineString) return "s:" + module.ResolveString(token);
                // Standalone signatures are hashed only as a kind, because resolving them gives no
                // stable name.
                if (kind == OperandType.InlineSig) return "sig";
                var m = module.ResolveMember(token, typeArgs, methodArgs);
                return m is Type t
                    ? "t:" + t.Name
                    : "m:" + (m.DeclaringType != null ? m.DeclaringType.Name : "") + "::" + m.Name;
            }
            catch (Exception e)
            {
                // An unresolvable token still adds a stable marker instead of aborting the whole
                // walk.
                return "?:" + e.GetType().Name;
            }
        }

        private static uint Feed(uint hash, byte b)
        {
            hash ^= b;
            // Multiplication wraps modulo 2^32 on purpose; unchecked keeps that working even in a
            // checked build.
            return unchecked(hash * 16777619u);
        }

        private static uint Feed(uint hash, string text)
        {
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text)) hash = Feed(hash, b);
            return Feed(hash, 0); // separator, so that "ab","c" and "a","bc" do not collide
        }

        private static void Table()
        {
            // Run once; a race on first use would at worst fill the tables twice with the same
            // content.
            if (_oneByte != null) return;
            var one = new OpCode[256];
            var two = new OpCode[256];
            foreach (System.Reflection.FieldInfo f in typeof(OpCodes).GetFields())
            {
                if (f.GetValue(null) is not OpCode oc) continue;
                ushort code = (ushort)oc.Value;
                // The low byte indexes either table; for two-byte opcodes the high byte is the
                // 0xFE prefix.
                if (oc.Size == 1) one[code & 0xFF] = oc; else two[code & 0xFF] = oc;
            }
            // _oneByte is set last because it is the field the early return tests.
            _twoByte = two;
            _oneByte = one;
        }
    }
}

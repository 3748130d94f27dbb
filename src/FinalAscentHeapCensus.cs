/*
 * Estimates how much managed memory this plugin's static fields and the loaded MonoBehaviour and
 * ScriptableObject instances hold, and logs a ranked summary of each. Run drives two independent
 * passes, Statics then Scripts, on one shared stopwatch, then clears the Sizer's per-type caches.
 * Before any static field is read, InitializerSafe scans the owning type's static constructor IL,
 * so that reading the field cannot run plugin code. Sizer walks object graphs by reference
 * identity, so within one Sizer anything already reached from an earlier root costs nothing later.
 * SelfTest returns pass/fail lines for fixed graphs whose sizes can be traced by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A rough census of the managed heap held by this plugin's statics and by the loaded Unity scripts, written to the log.
    /// Every number is an estimate (objects shared between roots are counted once, collections are sampled) and reads as a
    /// trend across loads, not in absolute terms.
    /// </summary>
    internal static class FinalAscentHeapCensus
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>How many rows of each report go to the log.</summary>
        private const int Top = 15;

        /// <summary>Instances sampled per script type.</summary>
        private const int TypeSamples = 6;

        /// <summary>Seconds after which the script walk stops.</summary>
        private const double Budget = 8.0;

        /// <summary>
        /// Each pass has its own try, so a failure in the statics walk still lets the script walk
        /// run; failures become warnings instead of propagating.
        /// </summary>
        internal static void Run()
        {
            // One clock covers both passes: Statics stops after 4 s and Scripts after Budget
            // seconds, both counted from here, so time spent on statics shortens the script walk.
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                Statics(clock);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Heap census (statics) failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                Scripts(clock);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Heap census (scripts) failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            // The type caches are static and outlive every Sizer, so they are dropped once both
            // passes are done.
            Sizer.Forget();
        }

        /// <summary>
        /// Reading a static field runs its type's initializer, so only initializers whose IL calls nothing but runtime types,
        /// delegate constructors or Unity structs, and touches no other type's statics, count as safe to trigger.
        /// </summary>
        internal static bool InitializerSafe(Type type)
        {
            // A type with no static constructor runs nothing when its statics are read, so it
            // counts as safe.
            ConstructorInfo cctor = type.TypeInitializer;
            if (cctor == null)
            {
                return true;
            }

            try
            {
                // Without an IL body the constructor cannot be checked, so the type is treated as
                // unsafe.
                byte[] il = cctor.GetMethodBody()?.GetILAsByteArray();
                if (il == null)
                {
                    return false;
                }

                LoadOpCodes();
                // The loop advances i by the opcode length and then the operand length, so each
                // iteration starts on an opcode boundary; a wrong operand length would misread
                // every later opcode.
                for (int i = 0; i < il.Length;)
                {
                    OpCode op;
                    // A 0xfe byte prefixes a two-byte opcode whose second byte indexes _twoByte; a
                    // prefix at the very end of the body cannot be decoded and fails the check.
                    if (il[i] == 0xfe)
                    {
                        if (i + 1 >= il.Length)
                        {
                            return false;
                        }
                        op = _twoByte![il[i + 1]];
                        i += 2;
                    }
                    else
                    {
                        op = _oneByte![il[i]];
                        i++;
                    }

                    // Table slots that LoadOpCodes never filled hold a default OpCode of size
                    // zero, so an unknown byte ends the scan as unsafe rather than guessing its
                    // operand length.
                    if (op.Size == 0)
                    {
                        return false;
                    }

                    // at keeps the operand start, because the 4-byte metadata token of a call or
                    // field access is read from there after i has moved past it.
                    int at = i;
                    // Operand length depends on its kind: a switch stores a 4-byte count plus four
                    // bytes per target, so 3 targets take 4 + 12 = 16 bytes; 64-bit values take 8,
                    // short branches and short variable indexes 1, and tokens and everything else
                    // 4.
                    i += OperandBytes(op.OperandType, il, i);
                    // Every opcode with a method token is checked except ldftn and ldvirtftn,
                    // which only load a method pointer without calling it.
                    if (op.OperandType == OperandType.InlineMethod &&
                        op != OpCodes.Ldftn && op != OpCodes.Ldvirtftn)
                    {
                        // The token is resolved in the constructor's own module; an unresolvable
                        // token or a method with no declaring type fails the check.
                        Type? owner = cctor.Module.ResolveMethod(BitConverter.ToInt32(il, at))?.DeclaringType;
                        if (owner == null)
                        {
                            return false;
                        }
                        // Three kinds of callee are allowed: a delegate constructor invoked
                        // through newobj, any method on a value type from an assembly whose name
                        // starts with UnityEngine, and any method of a type that Bcl accepts.
                        bool ownDelegate = op == OpCodes.Newobj && typeof(Delegate).IsAssignableFrom(owner);
                        bool ownStruct = owner.IsValueType && owner.Assembly.GetName().Name.StartsWith("UnityEngine", StringComparison.Ordinal);
                        if (ownDelegate || ownStruct || Bcl(owner))
                        {
                            // A method opcode never carries a field token, so skipping the
                            // static-field check below loses nothing.
                            continue;
                        }
                        // Any other call might run this plugin's own code.
                        return false;
                    }

                    // Static field access is allowed only on the type itself or on a type Bcl
                    // accepts, because touching another plugin type's static would run that type's
                    // initializer in turn.
                    if (op == OpCodes.Ldsfld || op == OpCodes.Ldsflda || op == OpCodes.Stsfld)
                    {
                        Type? owner = cctor.Module.ResolveField(BitConverter.ToInt32(il, at))?.DeclaringType;
                        if (owner == null || (owner != type && !Bcl(owner)))
                        {
                            return false;
                        }
                    }
                }

                // A type that has an initializer returns true only when the whole IL was scanned
                // without a rejection.
                return true;
            }
            catch (Exception)
            {
                // Any reflection failure, such as a token that cannot be resolved or an operand
                // read past the end of the array, counts as unsafe.
                return false;
            }
        }

        /// <summary>
        /// Fills two 256-entry tables from the public static OpCode fields of OpCodes, indexed by
        /// the low byte of each opcode value.
        /// </summary>
        private static void LoadOpCodes()
        {
            // _oneByte serves as the loaded flag, which is why it is assigned last.
            if (_oneByte != null)
            {
                return;
            }

            OpCode[] one = new OpCode[256];
            OpCode[] two = new OpCode[256];
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!(field.GetValue(null) is OpCode op))
                {
                    continue;
                }
                // The value is widened to ushort so that a two-byte value 0xfeNN masks down to NN,
                // its index in the two-byte table.
                ushort value = (ushort)op.Value;
                if (op.Size == 1)
                {
                    one[value & 0xff] = op;
                }
                else
                {
                    two[value & 0xff] = op;
                }
            }
            // _twoByte is published before _oneByte, so a caller that sees _oneByte set also finds
            // _twoByte set.
            _twoByte = two;
            _oneByte = one;
        }

        /// <summary>How many IL bytes an operand of this kind takes (the length depends on it, switch tables and all).</summary>
        private static int OperandBytes(OperandType kind, byte[] il, int at) => kind switch
        {
            OperandType.InlineNone => 0,
            OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
            OperandType.InlineVar => 2,
            OperandType.InlineI8 or OperandType.InlineR => 8,
            OperandType.InlineSwitch => 4 + 4 * BitConverter.ToInt32(il, at),
            _ => 4,
        };

        /// <summary>
        /// InitializerSafe uses this for both callees and static fields; matching is by exact
        /// assembly name or the "System." prefix, so a name like "SystemX" does not match.
        /// </summary>
        private static bool Bcl(Type type)
        {
            string assembly = type.Assembly.GetName().Name;
            return assembly == "mscorlib" || assembly == "netstandard" || assembly == "System" ||
                assembly.StartsWith("System.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Every static field of this plugin's types, largest reachable graph first.
        /// </summary>
        private static void Statics(Stopwatch clock)
        {
            // One Sizer serves every field, so an object reachable from several statics is charged
            // only to the first field that reaches it, in type enumeration order.
            Sizer sizer = new Sizer();
            List<Row> rows = new List<Row>();
            double total = 0;
            int fields = 0;
            int skipped = 0;
            bool budgetHit = false;
            foreach (Type type in TypesOf(typeof(FinalAscentHeapCensus).Assembly))
            {
                // Open generic types have no readable statics; interfaces, enums and types whose
                // names contain '<' are passed over as well.
                if (type.ContainsGenericParameters || type.IsInterface || type.IsEnum || type.Name.IndexOf('<') >= 0)
                {
                    continue;
                }
                // Hard 4-second cut for this pass, measured on the clock shared with Scripts,
                // which then gets whatever remains of Budget.
                if (clock.Elapsed.TotalSeconds > 4.0)
                {
                    budgetHit = true;
                    break;
                }

                FieldInfo[] all;
                try
                {
                    // Checked before GetFields, so no static is read from a type whose initializer
                    // might run plugin code; such types only raise the skipped count.
                    if (!InitializerSafe(type))
                    {
                        skipped++;
                        continue;
                    }
                    all = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch (Exception)
                {
                    skipped++;
                    continue;
                }
                FinalAscentKeepAlive.Tick();
                foreach (FieldInfo field in all)
                {
                    Type kind = field.FieldType;
                    // Constants have no storage, and primitive, enum and pointer statics hold no
                    // references, so none of them are measured or counted.
                    if (field.IsLiteral || kind.IsPrimitive || kind.IsEnum || kind.IsPointer)
                    {
                        continue;
                    }
                    object? value;
                    try
                    {
                        // This read may run the type's static initializer, which InitializerSafe
                        // has allowed; a field whose read throws is skipped.
                        value = field.GetValue(null);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (value == null)
                    {
                        continue;
                    }

                    // fields counts every non-null static that reaches measurement, including one
                    // whose Measure call then throws.
                    fields++;
                    // The node count taken before and after the measurement gives the number of
                    // new objects this field reached, which goes into its row note.
                    long before = sizer.Nodes;
                    double bytes;
                    try
                    {
                        // This is 0 when an earlier field already reached the value.
                        bytes = sizer.Measure(value);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    total += bytes;
                    // Only fields of at least 64 KB get a row, though every field adds to the
                    // total.
                    if (bytes >= 65536)
                    {
                        // Note example: a list of 3 items that reaches 40 new objects reads "count
                        // 3, 40 objects".
                        rows.Add(new Row
                        {
                            Name = type.Name + "." + field.Name,
                            Bytes = bytes,
                            Note = Count(value) + (sizer.Nodes - before) + " objects",
                        });
                    }
                }
            }
            rows.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            // Sizes are logged in MB as bytes / 1048576; the node budget flag comes from this
            // pass's single Sizer.
            Plugin.Log.LogInfo(string.Format(
                "{0} Heap census, TFA statics: ~{1:F1} MB in {2} fields ({3} objects walked{4}{5}, {6} types with unsafe static initializers skipped, Unity objects not followed); top: {7}.",
                Tag, total / (1024.0 * 1024.0), fields, sizer.Nodes,
                sizer.Truncated ? ", node budget hit" : "",
                budgetHit ? ", time budget hit" : "",
                skipped, List(rows)));
        }

        /// <summary>
        /// Retained managed memory per MonoBehaviour and ScriptableObject type, estimated from a few sampled instances of each.
        /// </summary>
        private static void Scripts(Stopwatch clock)
        {
            // samples keeps up to TypeSamples instances of each concrete type, while counts keeps
            // the full number of instances.
            Dictionary<Type, List<UnityEngine.Object>> samples = new Dictionary<Type, List<UnityEngine.Object>>();
            Dictionary<Type, int> counts = new Dictionary<Type, int>();
            int objects = 0;
            foreach (Type baseType in new[] { typeof(MonoBehaviour), typeof(ScriptableObject) })
            {
                // FindObjectsOfTypeAll returns every loaded instance of the base type; Unity's
                // null test skips destroyed objects whose managed wrapper is still around.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(baseType))
                {
                    if (o == null)
                    {
                        continue;
                    }
                    objects++;
                    Type type = o.GetType();
                    // seen is the count before this instance, so it is 0 for the first instance of
                    // a type.
                    counts.TryGetValue(type, out int seen);
                    counts[type] = seen + 1;
                    if (!samples.TryGetValue(type, out List<UnityEngine.Object>? list))
                    {
                        list = new List<UnityEngine.Object>(TypeSamples);
                        samples[type] = list;
                    }
                    // Counting goes on past the sample cap, so count stays exact while the list
                    // stops growing.
                    if (list.Count >= TypeSamples)
                    {
                        continue;
                    }
                    // Past the first two instances, sample only every 97th.
                    if (seen >= 2 && seen % 97 != 0)
                    {
                        continue;
                    }
                    // Accepted seen values are 0, 1, 97, 194, 291 and 388, so a type needs 389
                    // instances to fill all six samples, and a type with 50 instances gets only
                    // two.
                    list.Add(o);
                }
            }

            List<Row> rows = new List<Row>();
            double retained = 0;
            // A single Sizer covers all types, so an object shared by several types is charged to
            // whichever type is measured first; this pass gets a larger node budget than the
            // default.
            Sizer sizer = new Sizer { NodeBudget = 1500000 };
            bool budgetHit = false;
            foreach (KeyValuePair<Type, List<UnityEngine.Object>> pair in samples)
            {
                // Types are visited in dictionary order, so a time cut drops whichever types come
                // last, and their bytes are missing from the total.
                if (clock.Elapsed.TotalSeconds > Budget)
                {
                    budgetHit = true;
                    break;
                }
                FinalAscentKeepAlive.Tick();
                // first holds the first sample's size and stays -1 until one is measured; later
                // samples feed restSum and restCount.
                double first = -1;
                double restSum = 0;
                int restCount = 0;
                foreach (UnityEngine.Object o in pair.Value)
                {
                    double bytes = 0;
                    try
                    {
                        // A measurement that throws counts as 0 bytes but still fills the first
                        // slot or a rest slot.
                        bytes = sizer.MeasureUnity(o);
                    }
                    catch (Exception)
                    {
                    }
                    if (first < 0)
                    {
                        first = bytes;
                    }
                    else
                    {
                        restSum += bytes;
                        restCount++;
                    }
                }
                int count = counts[pair.Key];
                // Every type's first instance is always sampled, so first is -1 only for an empty
                // list, which then yields 0.
                double estimate = first < 0 ? 0 : TypeBytes(first, restSum, restCount, count);
                double restAverage = restCount > 0 ? restSum / restCount : 0;
                retained += estimate;
                // Note example: first 3 MB and 1000 instances with the rest averaging 2 KB reads
                // "x1000, shared ~3.0 MB once, ~2.0 KB each, "; the shared part is first minus the
                // rest average, floored at zero.
                rows.Add(new Row
                {
                    Name = pair.Key.Name,
                    Bytes = estimate,
                    Note = restCount > 0
                        ? string.Format("x{0}, shared ~{1:F1} MB once, ~{2:F1} KB each, ",
                              count, Math.Max(0, first - restAverage) / (1024.0 * 1024.0), restAverage / 1024.0)
                        : "x" + count + ", ",
                });
            }
            rows.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            // The elapsed time logged is the total for both passes since Run started.
            Plugin.Log.LogInfo(string.Format(
                "{0} Heap census, Unity scripts: ~{1:F1} MB in {2} MonoBehaviours and ScriptableObjects of {3} types ({4} objects walked{5}{6}, {7:F1}s); top: {8}.",
                Tag, retained / (1024.0 * 1024.0), objects, counts.Count, sizer.Nodes,
                sizer.Truncated ? ", node budget hit" : "",
                budgetHit ? ", time budget hit" : "",
                clock.Elapsed.TotalSeconds, List(rows)));
        }

        /// <summary>
        /// A type's retained bytes from its first instance plus the average of the rest of its probe for every further instance:
        /// the first pays for the shared objects the instances reference, so those are counted once.
        /// </summary>
        internal static double TypeBytes(double first, double restSum, int restCount, int count)
        {
            // Example: first 30,000,000, five rest samples summing 5000 (1000 each) and 14,076
            // instances give 30,000,000 + 1000 × 14,075 = 44,075,000. With one instance or no rest
            // samples, first is returned unchanged.
            return count > 1 && restCount != 0 ? first + restSum / restCount * (count - 1) : first;
        }

        /// <summary>
        /// Prefix for a row note: the element count for collections, the length for strings, empty
        /// otherwise; it ends with ", " so the object count can follow directly.
        /// </summary>
        private static string Count(object value)
        {
            if (value is ICollection collection)
            {
                return "count " + collection.Count + ", ";
            }
            if (value is string text)
            {
                return text.Length + " chars, ";
            }
            return "";
        }

        private static string List(List<Row> rows)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // At most Top rows are joined with "; ", and an empty list gives "-", so the log line
            // never ends in a bare "top:".
            for (int i = 0; i < rows.Count && i < Top; i++)
            {
                if (i > 0)
                {
                    sb.Append("; ");
                }
                sb.Append(rows[i].Name).Append(" ~").Append((rows[i].Bytes / (1024.0 * 1024.0)).ToString("F1")).Append(" MB (").Append(rows[i].Note).Append(')');
            }
            return sb.Length > 0 ? sb.ToString() : "-";
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                // GetTypes throws for the whole assembly when any type fails to load; the
                // exception still carries the loaded types, with nulls for the failed ones, which
                // are dropped.
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                List<Type> loaded = new List<Type>();
                foreach (Type? type in ex.Types)
                {
                    if (type != null)
                    {
                        loaded.Add(type);
                    }
                }
                return loaded;
            }
        }

        /// <summary>Reference identity comparer.</summary>
        private sealed class Same : IEqualityComparer<object>
        {
            internal static readonly Same Instance = new Same();

            /// <summary>
            /// The new modifier hides the static object.Equals(object, object); comparing by
            /// identity means two distinct but equal strings count as two objects.
            /// </summary>
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);

            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, which keeps hashing
            /// consistent with identity equality.
            /// </summary>
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>
        /// Size of an object graph in bytes, by runtime type. Unity objects and reflection objects are not followed, array
        /// elements are sampled and the remainder extrapolated, and the node budget stops the walk regardless.
        /// </summary>
        internal sealed class Sizer
        {
            /// <summary>
            /// Per-type caches shared by every Sizer: flattened instance fields, inline struct
            /// sizes, whether a struct holds references, and object sizes; Forget empties all four.
            /// </summary>
            private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new Dictionary<Type, FieldInfo[]>();

            private static readonly Dictionary<Type, long> ValueBytes = new Dictionary<Type, long>();

            private static readonly Dictionary<Type, bool> RefsIn = new Dictionary<Type, bool>();

            private static readonly Dictionary<Type, long> ClassBytes = new Dictionary<Type, long>();

            /// <summary>
            /// Objects already charged to this Sizer; the set persists across Measure calls, which
            /// is why a second root that shares objects costs nothing for them.
            /// </summary>
            private readonly HashSet<object> _seen = new HashSet<object>(Same.Instance);

            /// <summary>
            /// Pending objects and the weight each is charged at; using an explicit stack instead
            /// of recursion keeps long chains such as linked lists from deepening the call stack.
            /// </summary>
            private readonly Stack<KeyValuePair<object, double>> _todo = new Stack<KeyValuePair<object, double>>();

            /// <summary>
            /// The most elements visited per array; larger arrays are extrapolated from these.
            /// </summary>
            internal int SampleCap = 256;

            internal long NodeBudget = 1000000;

            // Drops the per-type caches.
            internal static void Forget()
            {
                FieldsOf.Clear();
                ValueBytes.Clear();
                RefsIn.Clear();
                ClassBytes.Clear();
            }

            /// <summary>
            /// Objects accepted into _seen across all Measure and MeasureUnity calls on this Sizer.
            /// </summary>
            internal long Nodes;

            /// <summary>
            /// Set once any object was dropped for the node budget, and never reset.
            /// </summary>
            internal bool Truncated;

            /// <summary>
            /// Returns the bytes of everything newly reached from root at weight 1, or 0 if root
            /// was already seen or is a type the walk stops at.
            /// </summary>
            internal double Measure(object root)
            {
                Push(root, 1.0);
                return Drain();
            }

            /// <summary>
            /// Measures a Unity object's own fields, which the walk otherwise never follows.
            /// </summary>
            internal double MeasureUnity(object unity)
            {
                // The Unity object goes into _seen directly because Push would refuse it as a stop
                // type; a repeat visit returns 0. Its own fields are walked, but Unity objects
                // they reference are not.
                if (unity == null || !_seen.Add(unity))
                {
                    return 0;
                }
                Nodes++;
                double total;
                try
                {
                    // Fields charges the object's own size and queues its referents, and Drain
                    // then sizes those; the node budget is not checked for this root itself.
                    total = Fields(unity, unity.GetType(), 1) + Drain();
                }
                finally
                {
                    _todo.Clear();
                }
                return total;
            }

            /// <summary>
            /// Pops and sizes until the stack is empty, and One may push more, so the loop ends
            /// only when the reachable graph within budget is done. The finally clears leftovers
            /// when sizing throws, so a failed root does not leak pending objects into the next
            /// measurement.
            /// </summary>
            private double Drain()
            {
                double total = 0;
                try
                {
                    while (_todo.Count > 0)
                    {
                        KeyValuePair<object, double> item = _todo.Pop();
                        total += One(item.Key, item.Value);
                    }
                }
                finally
                {
                    _todo.Clear();
                }
                return total;
            }

            private void Push(object? o, double weight)
            {
                if (o == null || Stops(o))
                {
                    return;
                }
                // The budget is checked before the object enters _seen, so a dropped object is not
                // marked as seen and is neither sized nor counted.
                if (Nodes >= NodeBudget)
                {
                    Truncated = true;
                    return;
                }
                // Add returns false for an object reached before, in this root or an earlier one,
                // and such an object is not charged again.
                if (_seen.Add(o))
                {
                    Nodes++;
                    _todo.Push(new KeyValuePair<object, double>(o, weight));
                }
            }

            /// <summary>
            /// Unity objects and reflection or pointer wrappers end the walk at the reference; only
            /// MeasureUnity sizes a Unity object, and only the one passed to it.
            /// </summary>
            private static bool Stops(object o)
            {
                return o is UnityEngine.Object || o is MemberInfo || o is Assembly || o is Module || o is ParameterInfo || o is Pointer;
            }

            /// <summary>
            /// A string is sized from its length, so 100 chars gives Align(22 + 200) = 224 bytes;
            /// arrays go to ArrayBytes, and everything else is its object size plus the referents
            /// of its fields.
            /// </summary>
            private double One(object o, double weight)
            {
                Type type = o.GetType();
                if (o is string text)
                {
                    return weight * Align(22 + 2L * text.Length);
                }
                if (o is Array array)
                {
                    return weight * ArrayBytes(array, type, weight);
                }
                return Fields(o, type, weight);
            }

            private double Fields(object o, Type type, double weight)
            {
                // Only this object's own shell is charged here; Walk queues its referents, which
                // Drain sizes later at the same weight.
                double bytes = weight * InstanceBytes(type);
                foreach (FieldInfo field in AllFields(type))
                {
                    Walk(field, o, weight);
                }
                return bytes;
            }

            private void Walk(FieldInfo field, object owner, double weight)
            {
                Type kind = field.FieldType;
                // These kinds carry no references, and their bytes are already in the owner's size
                // from InstanceBytes.
                if (kind.IsPointer || kind.IsPrimitive || kind.IsEnum || kind == typeof(IntPtr) || kind == typeof(UIntPtr) || kind == typeof(decimal))
                {
                    return;
                }
                // Struct fields without references are likewise inline and need no read.
                if (kind.IsValueType && !HasRefs(kind))
                {
                    return;
                }
                object? value;
                try
                {
                    value = field.GetValue(owner);
                }
                catch (Exception)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                if (kind.IsValueType)
                {
                    // A struct's reference fields can hold ANY instance (Dictionary.Enumerator.Current is the whole entry),
                    // so follow those through the struct's own fields rather than as one blob of unknown type.
                    foreach (FieldInfo inner in AllFields(kind))
                    {
                        // The struct's bytes already count inline in its owner, so only its
                        // reference fields are followed; a struct nested in a struct recurses
                        // here.
                        Walk(inner, value, weight);
                    }
                    return;
                }
                // A reference field's target is queued at the owner's weight, and Push ignores it
                // if it was already seen.
                Push(value, weight);
            }

            private double ArrayBytes(Array array, Type type, double weight)
            {
                Type element = type.GetElementType();
                long length = array.LongLength;
                bool children = !element.IsValueType;
                // Header estimate plus 8 bytes per reference slot or the element's inline size:
                // byte[1000] gives Align(32 + 1000) = 1032, and string[1000] gives Align(32 +
                // 8000) = 8032.
                long bytes = Align(32 + length * (children ? 8 : ValueSize(element)));
                // Empty arrays, multidimensional arrays and value arrays without references are
                // sized without visiting elements, so elements of multidimensional arrays are
                // never followed.
                if (length == 0 || array.Rank != 1 || (children == false && !HasRefs(element)))
                {
                    return bytes;
                }
                // Up to SampleCap elements are visited, and each is charged length / samples times
                // the weight: a 20,000-element array gives 256 samples at weight 78.125, read at
                // indexes i × 20000 / 256 (0, 78, 156, ...).
                int samples = (int)Math.Min(length, SampleCap);
                double each = weight * length / samples;
                for (int i = 0; i < samples; i++)
                {
                    long index = samples == length ? i : i * length / samples;
                    object? value;
                    try
                    {
                        value = array.GetValue(index);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (value == null)
                    {
                        continue;
                    }
                    if (children)
                    {
                        // An element already reached by another path is not charged again, so the
                        // extrapolation covers only new objects.
                        Push(value, each);
                        continue;
                    }
                    // For struct elements with references, the inline bytes are in the array size
                    // already, so only their reference fields are walked, at the extrapolated
                    // weight.
                    foreach (FieldInfo inner in AllFields(element))
                    {
                        Walk(inner, value, each);
                    }
                }
                return bytes;
            }

            private static FieldInfo[] AllFields(Type type)
            {
                // Cached per type; the returned array is shared by every caller and must not be
                // modified.
                if (FieldsOf.TryGetValue(type, out FieldInfo[]? cached))
                {
                    return cached;
                }
                List<FieldInfo> all = new List<FieldInfo>();
                // Walks up the base chain with DeclaredOnly at each level, which also picks up
                // private fields of base classes that a single GetFields call on the derived type
                // leaves out.
                for (Type? level = type; level != null && level != typeof(object); level = level.BaseType)
                {
                    all.AddRange(level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                cached = all.ToArray();
                FieldsOf[type] = cached;
                return cached;
            }

            private static long InstanceBytes(Type type)
            {
                if (ClassBytes.TryGetValue(type, out long cached))
                {
                    return cached;
                }
                // 16 bytes of header, plus 8 per reference field and the inline size of each value
                // field, rounded up to 8: a class with two reference fields is Align(16 + 16) = 32
                // bytes.
                long raw = 16;
                foreach (FieldInfo field in AllFields(type))
                {
                    raw += field.FieldType.IsValueType ? ValueSize(field.FieldType) : 8;
                }
                cached = Align(raw);
                ClassBytes[type] = cached;
                return cached;
            }

            /// <summary>
            /// Inline size of a value type, summing struct fields without padding between them:
            /// KeyValuePair&lt;long, int&gt; sums 8 + 4 = 12 and rounds up to 16.
            /// </summary>
            internal static long ValueSize(Type type)
            {
                if (ValueBytes.TryGetValue(type, out long cached))
                {
                    return cached;
                }
                long bytes;
                if (type.IsEnum)
                {
                    bytes = ValueSize(Enum.GetUnderlyingType(type));
                }
                else if (type == typeof(bool) || type == typeof(byte) || type == typeof(sbyte))
                {
                    bytes = 1;
                }
                else if (type == typeof(char) || type == typeof(short) || type == typeof(ushort))
                {
                    bytes = 2;
                }
                else if (type == typeof(int) || type == typeof(uint) || type == typeof(float))
                {
                    bytes = 4;
                }
                else if (type.IsPrimitive || type == typeof(IntPtr) || type == typeof(UIntPtr) || type.IsPointer)
                {
                    bytes = 8;
                }
                else if (type == typeof(decimal))
                {
                    bytes = 16;
                }
                else
                {
                    long sum = 0;
                    foreach (FieldInfo field in AllFields(type))
                    {
                        sum += field.FieldType.IsValueType ? ValueSize(field.FieldType) : 8;
                    }
                    // Structs of at most 4 bytes keep their exact sum, and an empty struct still
                    // takes 1 byte; larger ones round up to a multiple of 8.
                    bytes = sum <= 4 ? Math.Max(1, sum) : Align(sum);
                }
                ValueBytes[type] = bytes;
                return bytes;
            }

            private static bool HasRefs(Type type)
            {
                if (RefsIn.TryGetValue(type, out bool known))
                {
                    return known;
                }
                // Recursive structs arrive again while their own answer is still being worked out.
                RefsIn[type] = false;
                bool found = false;
                if (!type.IsPrimitive && !type.IsEnum && !type.IsPointer)
                {
                    foreach (FieldInfo field in AllFields(type))
                    {
                        Type kind = field.FieldType;
                        // A value field is free of references when it is primitive, an enum, or a
                        // struct that is itself free of them; any class, interface, array or
                        // string field counts as a reference.
                        if (kind.IsValueType && (kind.IsPrimitive || kind.IsEnum || !HasRefs(kind)))
                        {
                            continue;
                        }
                        found = true;
                        break;
                    }
                }
                // This overwrites the provisional false with the real answer for the type.
                RefsIn[type] = found;
                return found;
            }

            private static long Align(long bytes)
            {
                // Rounds up to a multiple of 8: 1 becomes 8, 8 stays 8, and 1033 becomes 1040.
                return (bytes + 7) & ~7L;
            }
        }

        /// <summary>
        /// One ranked entry of a report, which List prints as name, size in MB and note.
        /// </summary>
        private struct Row
        {
            internal string Name;
            internal double Bytes;
            internal string Note;
        }

        /// <summary>
        /// Decoding tables filled on first use by LoadOpCodes, indexed by a single opcode byte or
        /// by the second byte of a two-byte opcode.
        /// </summary>
        private static OpCode[]? _oneByte;

        private static OpCode[]? _twoByte;

        /// <summary>
        /// Self-test fixture whose initializer only constructs a runtime List, which
        /// InitializerSafe must accept.
        /// </summary>
        private static class PlainInit
        {
            internal static readonly List<int> Items = new List<int>(4);
        }

        private static class CallingInit
        {
            /// <summary>Calls into this class, so its initializer is not safe to run.</summary>
            internal static readonly int Code = ProbeValue();
        }

        /// <summary>
        /// Plugin-side callee that CallingInit's initializer calls, making that initializer unsafe.
        /// </summary>
        private static int ProbeValue()
        {
            return 1;
        }

        /// <summary>
        /// Returns one "ok" or "FAIL" line per check, each showing its accepted range; nothing is
        /// logged here.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> results = new List<string>();
            void Check(string name, double got, double low, double high)
            {
                // Bounds are inclusive, and the value prints without decimals.
                results.Add((got >= low && got <= high ? "ok " : "FAIL ") + string.Format("heap census {0}: {1:F0} (want {2:F0}-{3:F0})", name, got, low, high));
            }

            Check("byte array", new Sizer().Measure(new byte[1000]), 1032, 1040);
            Check("string", new Sizer().Measure(new string('x', 100)), 222, 224);
            List<string> list = new List<string>(1000);
            for (int i = 0; i < 1000; i++)
            {
                list.Add(new string('a', 10));
            }
            // About 1000 × Align(22 + 20) = 48,000 bytes for the strings, plus Align(32 + 8000) =
            // 8,032 for the backing array, plus the list object itself.
            Check("list of strings", new Sizer().Measure(list), 55000, 58000);
            Dictionary<int, int[]> dict = new Dictionary<int, int[]>();
            for (int i = 0; i < 20000; i++)
            {
                dict[i] = new int[10];
            }
            // The bounds are wide because the dictionary's internal arrays are sampled and
            // extrapolated instead of walked in full.
            Check("sampled dictionary", new Sizer().Measure(dict), 1.6e6, 3.0e6);
            Node cycle = new Node { Payload = new byte[4000] };
            Node next = new Node { Payload = cycle.Payload, Next = cycle };
            cycle.Next = next;
            // Two 32-byte nodes plus one Align(32 + 4000) = 4032 array that both reference but is
            // charged once, for 4096; the walk stops when cycle is reached again through next.
            Check("cycle with shared array", new Sizer().Measure(cycle), 4060, 4120);
            Sizer warm = new Sizer();
            warm.Measure(list);
            // The Sizer keeps its seen set, so measuring the same list a second time adds nothing.
            Check("second root sees nothing new", warm.Measure(list), 0, 0);
            Check("value size of a struct", Sizer.ValueSize(typeof(KeyValuePair<long, int>)), 16, 16);
            Check("BCL-only initializer read", InitializerSafe(typeof(PlainInit)) ? 1 : 0, 1, 1);
            Check("initializer calling own code skipped", InitializerSafe(typeof(CallingInit)) ? 1 : 0, 0, 0);
            Check("type without initializer read", InitializerSafe(typeof(Node)) ? 1 : 0, 1, 1);
            // One heavy first instance and many light ones: the first instance's extra weight is counted once.
            Check("type bytes count shared once", TypeBytes(30_000_000, 5000, 5, 14076), 44075000, 44075001);
            // A single instance is its own measurement, never an extrapolation that could go negative.
            Check("type bytes of a single instance", TypeBytes(5000, 0, 0, 1), 5000, 5000);
            // Two roots sharing one array: only the first pays for it.
            Node heavy = new Node { Payload = new byte[1048576] };
            Node light = new Node { Payload = heavy.Payload };
            Sizer shared = new Sizer();
            // heavy pays for its 32-byte node plus Align(32 + 1048576) = 1,048,608 for the array,
            // 1,048,640 in all, and light then pays only its own 32-byte node.
            Check("first of two sharing 1 MB", shared.Measure(heavy), 1048576, 1048776);
            Check("second of two sharing 1 MB", shared.Measure(light), 1, 99);
            return results;
        }

        /// <summary>
        /// Test graph node with two reference fields, so InstanceBytes gives Align(16 + 16) = 32;
        /// it has no static initializer.
        /// </summary>
        private sealed class Node
        {
            internal Node? Next;

            internal byte[]? Payload;
        }
    }
}

/*
 * Builds, for each loaded mod assembly the server asks about, a sorted list of method signatures,
 * each paired with a 64-bit FNV-1a hash of a text rendering of its IL, then gzips, Base64-encodes
 * and posts it. Ask sends the DLL checksums, and the missing list in the reply drives Next, which
 * uploads one DLL per request and starts the next request from the callback, so uploads run one
 * after another. Method-text requests from every reply collect in a shared wants map that Texts
 * reads once uploads end. Texts batches the requested IL renderings and SendTexts posts the
 * batches in turn. The static constructor fills the opcode tables that Body needs to decode IL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using UnityEngine;

namespace TrueFinalAscent
{
    // Each loaded mod DLL the server does not know yet is sent as a list of method signatures with a
    // checksum of each method body. Method texts go up only where the server asks for them.
    internal static class FinalAscentModPrints
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Number of DLL uploads per run; Next stops starting new posts at this count.
        /// </summary>
        private const int MostUploads = 3;
        /// <summary>
        /// Caps how many DLLs Next renders, including ones later skipped as too large or that fail,
        /// so rendering work is bounded even when nothing is uploaded.
        /// </summary>
        private const int MostBuilds = 6;
        private const int MostTextChars = 40000;  // one method longer than that is skipped
        /// <summary>
        /// Per-request budget for method texts, counted over the text fields of the items only.
        /// </summary>
        private const int MostTextUpload = 380000;
        private const int MostTextUploads = 3;
        private const int MostChars = 600000;     // per DLL body cap
        /// <summary>
        /// DeclaredOnly keeps inherited members out, so each method is listed once, under its
        /// declaring type.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Opcode lookup tables indexed by a byte read from IL: One for single-byte opcodes, Two
        /// for the second byte of 0xFE-prefixed ones.
        /// </summary>
        private static readonly OpCode[] One = new OpCode[256];
        private static readonly OpCode[] Two = new OpCode[256];

        /// <summary>
        /// Reflects over the public static fields of OpCodes and files each opcode by its 16-bit
        /// Value: below 256 it goes into One, with a high byte of 0xFE it goes into Two at its low
        /// byte, e.g. a Value of 0xFE0C lands in Two[0x0C].
        /// </summary>
        static FinalAscentModPrints()
        {
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!(field.GetValue(null) is OpCode op))
                {
                    continue;
                }
                // Two-byte opcodes are negative as a short; the cast to ushort turns them into
                // 0xFExx so the mask test below matches them.
                ushort code = (ushort)op.Value;
                if (code < 256)
                {
                    One[code] = op;
                }
                else if ((code & 0xFF00) == 0xFE00)
                {
                    Two[code & 0xFF] = op;
                }
            }
        }

        // DLL checksum -> (guid, version, location).
        internal static void Ask(Dictionary<string, (string Guid, string Version, string Location)> files, string ticket)
        {
            // When there is nothing to ask or the ticket is empty, this only logs the counts; no
            // request is made and no texts are sent.
            if (files == null || files.Count == 0 || string.IsNullOrEmpty(ticket))
            {
                Plugin.Log.LogInfo($"{Tag} Mod fingerprints: nothing to ask ({(files == null ? 0 : files.Count)} DLLs, ticket {(string.IsNullOrEmpty(ticket) ? "missing" : "present")}).");
                return;
            }
            // Checksums go out in ordinal order so the request body does not depend on dictionary
            // order.
            AskBody body = new AskBody
            {
                ticket = ticket,
                shas = files.Keys.OrderBy(s => s, StringComparer.Ordinal).ToList()
            };
            // Post answers through this callback, with reply null on failure; everything that
            // follows runs there.
            FinalAscentScoreboard.Post<AskReply>("/v1/daily/prints/ask", body, (reply, error) =>
            {
                if (reply == null)
                {
                    Plugin.Log.LogInfo($"{Tag} Mod fingerprints: request failed ({error}).");
                    return;
                }
                // Empty and repeated checksums from the server are dropped; checksums absent from
                // files are only counted as unknown in the log and are never uploaded.
                List<string> missing = (reply.missing ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                List<string> send = missing.Where(files.ContainsKey).ToList();
                Dictionary<string, HashSet<string>> wants = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                // Text requests in this reply are merged into wants before any upload starts; Next
                // merges the ones that arrive with each upload reply.
                Want(wants, reply.texts, files);
                Plugin.Log.LogInfo($"{Tag} Mod fingerprints: server lacks {send.Count} of {files.Count} DLLs" +
                                   (missing.Count > send.Count ? $" ({missing.Count - send.Count} unknown checksums skipped)" : "") +
                                   (send.Count > 0 ? ": " + string.Join(", ", send.Select(s => files[s].Guid + " " + files[s].Version)) : "") + ".");
                // Texts is reached after the uploads on either path, because Next calls it once
                // its loop ends.
                if (send.Count > 0)
                {
                    Next(new Queue<string>(send), files, ticket, 0, 0, wants);
                }
                else
                {
                    Texts(wants, files, ticket);
                }
            });
        }

        /// <summary>
        /// Merges each requested signature set into wants, keyed by DLL checksum, adding to any set
        /// already there; entries with no checksum, a checksum not in files or a null list are
        /// ignored, and so are empty signatures.
        /// </summary>
        private static void Want(Dictionary<string, HashSet<string>> wants, List<TextWant> asked, Dictionary<string, (string Guid, string Version, string Location)> files)
        {
            foreach (TextWant want in asked ?? new List<TextWant>())
            {
                if (want == null || string.IsNullOrEmpty(want.sha) || !files.ContainsKey(want.sha) || want.sigs == null)
                {
                    continue;
                }
                if (!wants.TryGetValue(want.sha, out HashSet<string> set))
                {
                    wants[want.sha] = set = new HashSet<string>(StringComparer.Ordinal);
                }
                set.UnionWith(want.sigs.Where(s => !string.IsNullOrEmpty(s)));
            }
        }

        /// <summary>
        /// Walks the queue until one DLL is ready, posts it and returns; the post callback calls
        /// Next again with the same queue and the updated counts, so at most one upload is in
        /// flight. DLLs that are not loaded are skipped without counting, while render failures and
        /// oversized results count toward MostBuilds but not MostUploads; six oversized DLLs in a
        /// row end the run with 0 uploaded. Checksums still queued at exit are left unsent.
        /// </summary>
        private static void Next(Queue<string> missing, Dictionary<string, (string Guid, string Version, string Location)> files, string ticket, int uploaded, int built,
            Dictionary<string, HashSet<string>> wants)
        {
            // The assembly list is read afresh on each call, since Next runs again from every
            // upload callback.
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            while (missing.Count > 0 && uploaded < MostUploads && built < MostBuilds)
            {
                string sha = missing.Dequeue();
                (string guid, string version, string location) = files[sha];
                // Matched by file path through Same; dynamic assemblies are excluded because they
                // have no file location.
                Assembly assembly = loaded.FirstOrDefault(a => !a.IsDynamic && Same(Location(a), location));
                if (assembly == null)
                {
                    Plugin.Log.LogInfo($"{Tag} Mod fingerprint for '{guid}' {version}: DLL not loaded - skipped.");
                    continue;
                }
                built++;
                string data;
                int methods;
                try
                {
                    data = Of(assembly, out methods);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"{Tag} Mod fingerprint for '{guid}' not built: {ex.Message}");
                    continue;
                }
                if (data.Length > MostChars)
                {
                    Plugin.Log.LogInfo($"{Tag} Mod fingerprint for '{guid}' {version}: {methods} methods, {data.Length} chars - too large (max {MostChars}), skipped.");
                    continue;
                }
                Plugin.Log.LogInfo($"{Tag} Mod fingerprint for '{guid}' {version}: {methods} methods, {data.Length} chars - uploading ({uploaded + 1}/{MostUploads}).");
                Upload upload = new Upload { ticket = ticket };
                upload.items.Add(new Print { sha = sha, guid = guid, version = version, data = data });
                // Copies for the callback, so the next call resumes with the counts as they stand
                // after this upload.
                int sent = uploaded + 1;
                int tried = built;
                FinalAscentScoreboard.Post<UploadReply>("/v1/daily/prints", upload, (reply, error) =>
                {
                    Plugin.Log.LogInfo(reply == null ? $"{Tag} Mod fingerprint for '{guid}' not reported ({error})." : $"{Tag} Mod fingerprint for '{guid}' reported (accepted: {reply.accepted}).");
                    if (reply != null)
                    {
                        // A failed upload still continues the chain; only a reply that arrived
                        // adds its text requests.
                        Want(wants, reply.texts, files);
                    }
                    Next(missing, files, ticket, sent, tried, wants);
                });
                return;
            }
            Plugin.Log.LogInfo($"{Tag} Mod fingerprints done: {uploaded} uploaded, {built} built, {missing.Count} remaining.");
            Texts(wants, files, ticket);
        }

        // Every wanted method body of a DLL that is still loaded.
        private static void Texts(Dictionary<string, HashSet<string>> wants, Dictionary<string, (string Guid, string Version, string Location)> files, string ticket)
        {
            // Runs at the end of every Ask path that got a reply; with no requests it sends
            // nothing.
            if (wants == null || wants.Count == 0)
            {
                return;
            }
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            List<TextItem> items = new List<TextItem>();
            int tooLong = 0;
            foreach (KeyValuePair<string, HashSet<string>> pair in wants)
            {
                (string guid, string version, string location) = files[pair.Key];
                // A DLL that is no longer loaded contributes no texts.
                Assembly assembly = loaded.FirstOrDefault(a => !a.IsDynamic && Same(Location(a), location));
                if (assembly == null)
                {
                    continue;
                }
                // A failure partway through one DLL keeps the texts already collected from it and
                // moves on to the next DLL.
                try
                {
                    foreach (Module module in assembly.GetModules())
                    {
                        foreach (Type type in Types(module))
                        {
                            foreach (MethodBase method in Methods(type))
                            {
                                // The signature is built by the same Signature call used in Of, so
                                // a request matches only if it repeats that exact string.
                                string sig = Signature(method);
                                if (!pair.Value.Contains(sig))
                                {
                                    continue;
                                }
                                string text = Body(module, method);
                                // Oversized texts are counted and dropped one by one; the other
                                // texts of the same DLL still go.
                                if (text.Length > MostTextChars)
                                {
                                    tooLong++;
                                    continue;
                                }
                                items.Add(new TextItem { sha = pair.Key, sig = sig, text = text });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"{Tag} Method texts for '{guid}' not built: {ex.Message}");
                }
            }
            // Uploads of at most MostTextUpload characters, at most MostTextUploads of them.
            Queue<TextUpload> uploads = new Queue<TextUpload>();
            TextUpload current = null;
            int size = 0;
            foreach (TextItem item in items)
            {
                // Items are packed in order: a new upload starts when adding the item would pass
                // MostTextUpload, and once MostTextUploads uploads exist the remaining items are
                // dropped. Text sizes 300000, 100000 and 50000 give uploads [300000] and [100000,
                // 50000].
                if (current == null || size + item.text.Length > MostTextUpload)
                {
                    if (uploads.Count >= MostTextUploads)
                    {
                        break;
                    }
                    current = new TextUpload { ticket = ticket };
                    uploads.Enqueue(current);
                    size = 0;
                }
                current.items.Add(item);
                size += item.text.Length;
            }
            Plugin.Log.LogInfo($"{Tag} Method texts requested: {wants.Values.Sum(s => s.Count)}, found {items.Count}" +
                               (tooLong > 0 ? $", {tooLong} too long" : "") + $" - {uploads.Count} upload(s).");
            SendTexts(uploads);
        }

        /// <summary>
        /// Posts the queued uploads one at a time, each from the callback of the previous post; a
        /// failed post does not stop the rest.
        /// </summary>
        private static void SendTexts(Queue<TextUpload> uploads)
        {
            if (uploads.Count == 0)
            {
                return;
            }
            TextUpload upload = uploads.Dequeue();
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/daily/prints/texts", upload, (reply, error) =>
            {
                Plugin.Log.LogInfo(reply == null ? $"{Tag} Method texts not reported ({error})." : $"{Tag} Method texts reported ({reply.accepted} of {upload.items.Count} accepted).");
                SendTexts(uploads);
            });
        }

        /// <summary>
        /// Declared methods and constructors of a type; if reflection throws, whatever was gathered
        /// before the throw is returned, possibly nothing.
        /// </summary>
        private static IEnumerable<MethodBase> Methods(Type type)
        {
            List<MethodBase> all = new List<MethodBase>();
            try
            {
                all.AddRange(type.GetMethods(Declared));
                all.AddRange(type.GetConstructors(Declared));
            }
            catch (Exception)
            {
            }
            return all;
        }

        /// <summary>
        /// Returns an empty string when the location is null or cannot be read, which Same treats
        /// as no match.
        /// </summary>
        private static string Location(Assembly assembly)
        {
            try
            {
                return assembly.Location ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Compares two paths after normalizing both with Path.GetFullPath, ignoring case; an empty
        /// path or one that GetFullPath rejects gives false.
        /// </summary>
        private static bool Same(string a, string b)
        {
            if (a.Length == 0 || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Renders every declared method and constructor of all modules as "signature TAB hash of
        /// the Body text", sorts the lines ordinally so reflection order does not matter, joins
        /// them with newlines, and returns the gzipped UTF-8 as Base64; count is the number of
        /// lines. Types whose members cannot be listed are skipped, and anything else that throws
        /// here reaches the catch in Next.
        /// </summary>
        internal static string Of(Assembly assembly, out int count)
        {
            List<string> lines = new List<string>();
            foreach (Module module in assembly.GetModules())
            {
                foreach (Type type in Types(module))
                {
                    List<MethodBase> all = new List<MethodBase>();
                    try
                    {
                        all.AddRange(type.GetMethods(Declared));
                        all.AddRange(type.GetConstructors(Declared));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    foreach (MethodBase method in all)
                    {
                        lines.Add(Signature(method) + "\t" + Hash(Body(module, method)));
                    }
                }
            }
            lines.Sort(StringComparer.Ordinal);
            count = lines.Count;
            byte[] raw = Encoding.UTF8.GetBytes(string.Join("\n", lines));
            using (MemoryStream store = new MemoryStream())
            {
                // leaveOpen keeps store usable after the gzip stream is disposed, and disposing it
                // first writes the final compressed block before ToArray reads the bytes.
                using (GZipStream gzip = new GZipStream(store, CompressionLevel.Optimal, true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                return Convert.ToBase64String(store.ToArray());
            }
        }

        // A single type that fails to load does not hide the rest of the assembly.
        private static IEnumerable<Type> Types(Module module)
        {
            try
            {
                return module.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // ReflectionTypeLoadException.Types holds nulls for the types that failed; only
                // the loaded ones are returned.
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// Builds "DeclaringType::Name`arity(parameter types)"; a generic method Foo&lt;T&gt;(T,
        /// int[]) in type N.C gives "N.C::Foo`1(!!0,System.Int32[])". The parameter list becomes
        /// "?" when its types cannot be loaded.
        /// </summary>
        private static string Signature(MethodBase method)
        {
            string arity = method.IsGenericMethodDefinition ? "`" + method.GetGenericArguments().Length : "";
            string parameters;
            try
            {
                parameters = string.Join(",", method.GetParameters().Select(p => Name(p.ParameterType)));
            }
            catch (Exception)
            {
                parameters = "?";
            }
            return Name(method.DeclaringType) + "::" + method.Name + arity + "(" + parameters + ")";
        }

        /// <summary>
        /// Generic parameters become their positions ("!" for a type parameter, "!!" for a method
        /// parameter), arrays get one comma per extra rank, nested types join their declaring
        /// type's name with "/", and constructed generics list their arguments. The definition
        /// List&lt;T&gt; gives "System.Collections.Generic.List`1", and List&lt;string&gt; gives
        /// "System.Collections.Generic.List`1&lt;System.String&gt;".
        /// </summary>
        private static string Name(Type type)
        {
            if (type == null)
            {
                return "?";
            }
            if (type.IsGenericParameter)
            {
                return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
            }
            if (type.IsArray)
            {
                return Name(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            }
            if (type.IsByRef)
            {
                return Name(type.GetElementType()) + "&";
            }
            if (type.IsPointer)
            {
                return Name(type.GetElementType()) + "*";
            }
            string plain = type.IsNested ? Name(type.DeclaringType) + "/" + type.Name
                                         : (string.IsNullOrEmpty(type.Namespace) ? "" : type.Namespace + ".") + type.Name;
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                plain += "<" + string.Join(",", type.GetGenericArguments().Select(Name)) + ">";
            }
            return plain;
        }

        // The target of a member reference, "M:"/"T:"/"F:" in the documentation id style.
        private static string Member(MemberInfo member)
        {
            if (member is Type type)
            {
                return "T:" + Name(type);
            }
            if (member is MethodBase method)
            {
                // A constructed generic method gets its type arguments appended after the
                // signature, so calls to Foo<int> and Foo<string> render differently.
                string args = method.IsGenericMethod && !method.IsGenericMethodDefinition
                    ? "<" + string.Join(",", method.GetGenericArguments().Select(Name)) + ">"
                    : "";
                return "M:" + Signature(method) + args;
            }
            if (member is FieldInfo field)
            {
                return "F:" + Name(field.DeclaringType) + "::" + field.Name;
            }
            // Any other member kind, or a null result, gets "?:" plus the name if there is one.
            return "?:" + (member != null ? member.Name : "");
        }

        // Operands that reference metadata are resolved by name, everything else is written byte for byte.
        private static string Body(Module module, MethodBase method)
        {
            byte[] il;
            try
            {
                // "!" marks a body that cannot be read and "-" a method with no IL, such as an
                // abstract one, so both hash differently from real code.
                il = method.GetMethodBody()?.GetILAsByteArray();
            }
            catch (Exception)
            {
                return "!";
            }
            if (il == null)
            {
                return "-";
            }
            // The generic arguments of the declaring type and of the method go to ResolveMember so
            // that tokens in a generic context can resolve.
            Type[] typeArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
            StringBuilder text = new StringBuilder(il.Length * 4);
            int i = 0;
            while (i < il.Length)
            {
                byte b = il[i++];
                // A 0xFE byte takes the next byte as the second half of a two-byte opcode; a
                // trailing 0xFE with nothing after it is looked up in One.
                OpCode op = b == 0xFE && i < il.Length ? Two[il[i++]] : One[b];
                // Each instruction renders as "name operand;", raw operands as BitConverter's
                // dash-separated hex, e.g. "ldarg.s 01;".
                text.Append(op.Name ?? "?" + b).Append(' ');
                switch (op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        text.Append(Take(il, ref i, 1));
                        break;
                    case OperandType.InlineVar:
                        text.Append(Take(il, ref i, 2));
                        break;
                    case OperandType.InlineBrTarget:
                    case OperandType.InlineI:
                    case OperandType.ShortInlineR:
                        text.Append(Take(il, ref i, 4));
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        text.Append(Take(il, ref i, 8));
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count followed by that many 4-byte targets;
                        // a negative or unreadable count takes only the 4 count bytes, and Take
                        // stops at the end of the IL.
                        int count = i + 4 <= il.Length ? BitConverter.ToInt32(il, i) : 0;
                        text.Append(Take(il, ref i, 4 + 4 * Math.Max(0, count)));
                        break;
                    case OperandType.InlineString:
                        // String literals are resolved through the module, so the text holds the
                        // literal rather than its token.
                        text.Append('"').Append(Resolve(il, ref i, token => module.ResolveString(token))).Append('"');
                        break;
                    case OperandType.InlineSig:
                        // Standalone signature tokens are not resolved; they render as just "sig".
                        i += 4;
                        text.Append("sig");
                        break;
                    case OperandType.InlineNone:
                        break;
                    default:
                        // The remaining operand types are 4-byte metadata tokens, resolved to
                        // member names so that the text depends on what is referenced rather than
                        // on the token number.
                        text.Append(Resolve(il, ref i, token => Member(module.ResolveMember(token, typeArgs, methodArgs))));
                        break;
                }
                text.Append(';');
            }
            return text.ToString();
        }

        // A truncated operand just shortens the body text.
        private static string Take(byte[] il, ref int at, int count)
        {
            // Returns the hex of up to count bytes starting at at, and moves at past them,
            // stopping at the end of the array.
            int end = Math.Min(il.Length, at + count);
            string hex = BitConverter.ToString(il, at, Math.Max(0, end - at));
            at = end;
            return hex;
        }

        /// <summary>
        /// A token cut off by the end of the IL yields "?" and ends decoding; a token that fails to
        /// resolve yields "?" plus its top byte, the metadata table number, so unresolved
        /// references still differ by kind.
        /// </summary>
        private static string Resolve(byte[] il, ref int at, Func<int, string> resolve)
        {
            if (at + 4 > il.Length)
            {
                at = il.Length;
                return "?";
            }
            int token = BitConverter.ToInt32(il, at); at += 4;
            try
            {
                return resolve(token);
            }
            catch (Exception)
            {
                return "?" + (token >> 24);
            }
        }

        private static string Hash(string text)
        {
            // 64-bit FNV-1a over the UTF-8 bytes, fixed on all platforms.
            ulong h = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                h = (h ^ b) * 1099511628211UL;
            }
            // Written as 16 lowercase hex digits, zero-padded.
            return h.ToString("x16");
        }

        /// <summary>
        /// One uploaded DLL: its checksum, guid and version, and the Base64 text built by Of.
        /// </summary>
        [Serializable]
        internal sealed class Print
        {
            public string sha = "";
            public string guid = "";
            public string version = "";
            public string data = "";
        }

        [Serializable]
        internal sealed class Upload
        {
            public string ticket = "";
            public List<Print> items = new List<Print>();
        }

        [Serializable]
        internal sealed class AskBody
        {
            public string ticket = "";
            public List<string> shas = new List<string>();
        }

        /// <summary>
        /// A server request for the texts of the methods of one DLL, given by checksum and by
        /// Signature strings.
        /// </summary>
        [Serializable]
        internal sealed class TextWant
        {
            public string sha = "";
            public List<string> sigs = new List<string>();
        }

        [Serializable]
        internal sealed class AskReply
        {
            public List<string> missing = new List<string>();
            public List<TextWant> texts = new List<TextWant>();
        }

        /// <summary>
        /// Besides the count, an upload reply can request method texts, which Next merges into
        /// wants.
        /// </summary>
        [Serializable]
        internal sealed class UploadReply
        {
            public int accepted;
            public List<TextWant> texts = new List<TextWant>();
        }

        [Serializable]
        internal sealed class TextItem
        {
            public string sha = "";
            public string sig = "";
            public string text = "";
        }

        /// <summary>
        /// One batch of method texts built by Texts, at most MostTextUpload characters of text.
        /// </summary>
        [Serializable]
        internal sealed class TextUpload
        {
            public string ticket = "";
            public List<TextItem> items = new List<TextItem>();
        }
    }
}

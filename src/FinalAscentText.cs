using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;

namespace TrueFinalAscent
{
    // The mod's text table: every line a window, a toast or a tooltip shows.
    //
    //   BepInEx/config/TrueFinalAscent.Texts_<language>.cfg
    //
    // One "key = text" per line, '#' starts a comment, [sections] are only for the eye.
    // "\n" in a text is a line break. The tooltips (tip.*) come from FinalAscentTipTexts, the
    // other English lines from the table shipped beside the plug-in; the first start writes the
    // whole table into the config folder, where the player can edit it. A key the player's file
    // lacks keeps its built-in line, and a key nobody knows shows as the key itself.
    internal static class FinalAscentText
    {
        private const string Tag = "[FinalAscent]";
        private const string Prefix = "TrueFinalAscent.Texts_";
        private const string Suffix = ".cfg";
        internal const string English = "en";

        private static readonly Dictionary<string, string> Lines = new Dictionary<string, string>(StringComparer.Ordinal);

        // The language the table was loaded for, and the stamp of the file it came from, so a
        // window can tell that it has to be rebuilt.
        private static string _loaded;
        private static DateTime _stamp;

        /// <summary>The game's language as a short code ("en", "de", "cn", "tw", "jp", …).</summary>
        internal static string Current => Language();

        /// <summary>How many lines the table holds.</summary>
        internal static int Count => Lines.Count;

        /// <summary>The file the player edits for the current language.</summary>
        internal static string FileOf(string code) => Path.Combine(Paths.ConfigPath ?? "", Prefix + code + Suffix);

        /// <summary>The table shipped with the plug-in for a language.</summary>
        internal static string ShippedOf(string code) => Path.Combine(Beside(), Prefix + code + Suffix);

        /// <summary>
        /// Reads the table for the current language: the shipped English first, then the
        /// shipped table of the language, then the player's file in the config folder, each
        /// over the one before. A missing or broken file leaves the lines already read.
        /// </summary>
        internal static void Load()
        {
            string code = Language();
            Lines.Clear();
            try
            {
                Add(FinalAscentTipTexts.En);
                Read(ShippedOf(English));
                if (code == "de") Add(FinalAscentTipTexts.De);
                if (code != English) Read(ShippedOf(code));

                // Without a config folder there is no file of the player's to read.
                string own = string.IsNullOrEmpty(Paths.ConfigPath) ? null : FileOf(code);
                // The first start writes the whole table where the config help says the texts
                // live, so the player finds a file to edit.
                if (own != null && !File.Exists(own)) Write(own, code);
                Read(own);
                _stamp = own != null && File.Exists(own) ? File.GetLastWriteTimeUtc(own) : DateTime.MinValue;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"{Tag} Texts for '{code}' only partly read ({e.Message}) - the rest show their keys.");
            }
            _loaded = code;
            Plugin.Log?.LogInfo($"{Tag} Texts: {Lines.Count} lines for '{code}'.");
        }

        /// <summary>
        /// True when the table no longer fits: the language changed, or the player's file was
        /// written since it was read.
        /// </summary>
        internal static bool Changed()
        {
            string code = Language();
            if (code != _loaded) return true;
            try
            {
                if (string.IsNullOrEmpty(Paths.ConfigPath)) return false;
                string own = FileOf(code);
                DateTime stamp = File.Exists(own) ? File.GetLastWriteTimeUtc(own) : DateTime.MinValue;
                return stamp != _stamp;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The text of a key, or the key itself when the table has none.</summary>
        internal static string Get(string key)
        {
            if (key == null) return "";
            if (_loaded == null) Load();
            return Lines.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>The text of a key, or "" when the table has none.</summary>
        internal static string Optional(string key)
        {
            if (key == null) return "";
            if (_loaded == null) Load();
            return Lines.TryGetValue(key, out string text) ? text : "";
        }

        /// <summary>A tooltip line (keys tip.*), or "" where the table has none, which shows no box.</summary>
        internal static string Tip(string key) => Optional(key);

        /// <summary>
        /// The text of a key with its {0}, {1}, … filled in. A text whose placeholders do not
        /// match the arguments is shown as it stands rather than failing the window.
        /// </summary>
        internal static string Format(string key, params object[] args)
        {
            string text = Get(key);
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>
        /// The key of one variant of a biome: "variant.&lt;biome&gt;.&lt;name&gt;". Tooltips put
        /// "tip." in front of it.
        /// </summary>
        internal static string VariantKey(FinalAscentSetup.BiomeVariants biome, string name)
        {
            string owner = biome != null ? biome.Key ?? "" : "";
            if (owner.StartsWith("biome.", StringComparison.Ordinal)) owner = owner.Substring("biome.".Length);
            return "variant." + owner.ToLowerInvariant() + "." + (name ?? "");
        }

        /// <summary>
        /// The label of a biome's variant by index: the table's text for it, else the English
        /// label of the catalogue, else the variant's object name.
        /// </summary>
        internal static string VariantLabel(FinalAscentSetup.BiomeVariants biome, int index)
        {
            if (biome == null || biome.Names == null || index < 0 || index >= biome.Names.Length) return "?";
            string text = Optional(VariantKey(biome, biome.Names[index]));
            if (text.Length > 0) return text;
            if (biome.Labels != null && index < biome.Labels.Length && !string.IsNullOrEmpty(biome.Labels[index])) return biome.Labels[index];
            return biome.Names[index];
        }

        // ---------------------------------------------------------------- reading

        private static void Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                // Only the first '=' splits, so a text may hold '=' itself.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string text = line.Substring(eq + 1).Trim();
                Lines[key] = Unescape(text);
            }
        }

        private static void Add(Dictionary<string, string> texts)
        {
            if (texts == null) return;
            foreach (KeyValuePair<string, string> one in texts) Lines[one.Key] = one.Value ?? "";
        }

        // The table as it stands, one "key = text" a line, sorted by key.
        private static void Write(string path, string code)
        {
            var keys = new List<string>(Lines.Keys);
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            sb.Append("# True Final Ascent - texts (").Append(code).Append(")\n");
            sb.Append("# One \"key = text\" a line. {0}, {1} ... are filled in by the mod, \\n is a line break.\n");
            sb.Append("# Delete this file to get the texts of the installed version back.\n\n");
            foreach (string key in keys)
            {
                sb.Append(key).Append(" = ").Append(Escape(Lines[key])).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string Escape(string text) =>
            (text ?? "").Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[i + 1];
                    if (n == 'n') { sb.Append('\n'); i++; continue; }
                    if (n == 't') { sb.Append('\t'); i++; continue; }
                    if (n == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // The plug-in's own folder, where the shipped tables lie.
        private static string Beside()
        {
            try
            {
                string dll = typeof(FinalAscentText).Assembly.Location;
                if (!string.IsNullOrEmpty(dll)) return Path.GetDirectoryName(dll) ?? "";
            }
            catch (Exception) { /* a plug-in loaded from memory has no folder */ }
            return AppDomain.CurrentDomain.BaseDirectory ?? "";
        }

        // ---------------------------------------------------------------- the game's language

        // The game keeps its language as an enum value on LocalizedText. Its member is found by
        // type, not by name: the first static enum field or property. No game, or no such member,
        // means English.
        private static MemberInfo _languageMember;
        private static bool _languageSought;

        private static string Language()
        {
            try
            {
                if (!_languageSought)
                {
                    _languageSought = true;
                    Type table = AccessTools.TypeByName("LocalizedText");
                    if (table != null)
                    {
                        const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                        foreach (FieldInfo f in table.GetFields(all))
                        {
                            if (f.FieldType.IsEnum) { _languageMember = f; break; }
                        }
                        if (_languageMember == null)
                        {
                            foreach (PropertyInfo p in table.GetProperties(all))
                            {
                                if (p.PropertyType.IsEnum && p.GetIndexParameters().Length == 0) { _languageMember = p; break; }
                            }
                        }
                    }
                }
                object value = _languageMember is FieldInfo field ? field.GetValue(null)
                    : _languageMember is PropertyInfo property ? property.GetValue(null) : null;
                return value != null ? CodeOf(value.ToString()) : English;
            }
            catch (Exception)
            {
                return English;
            }
        }

        /// <summary>The short code the windows use for a language named in the game's words.</summary>
        internal static string CodeOf(string language)
        {
            string n = (language ?? "").ToLowerInvariant();
            if (n.Contains("latam") || n.Contains("latin")) return "latam";
            if (n.Contains("portug") || n.StartsWith("br")) return "br";
            if (n.Contains("traditional")) return "tw";
            if (n.Contains("chinese")) return "cn";
            if (n.Contains("japan")) return "jp";
            if (n.Contains("korea")) return "kr";
            if (n.Contains("ukrain")) return "ua";
            if (n.Contains("german")) return "de";
            if (n.Contains("french")) return "fr";
            if (n.Contains("italian")) return "it";
            if (n.Contains("spanish")) return "es";
            if (n.Contains("russian")) return "ru";
            if (n.Contains("polish")) return "pl";
            if (n.Contains("turkish")) return "tr";
            return English;
        }
    }
}

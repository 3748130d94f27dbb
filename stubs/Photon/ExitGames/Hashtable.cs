// Stand-in of ExitGames.Client.Photon.Hashtable (Photon PUN 2, assembly PhotonUnityNetworking), written from the mod's callers in src/.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a Dictionary&lt;object, object&gt; whose indexer returns null for a missing key
    /// and whose enumerator yields DictionaryEntry.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public Hashtable(int x) : base(x)
        {
        }

        public new object this[object key]
        {
            get
            {
                base.TryGetValue(key, out object ret);
                return ret;
            }
            set
            {
                base[key] = value;
            }
        }

        public new DictionaryEntryEnumerator GetEnumerator()
        {
            return new DictionaryEntryEnumerator(((IDictionary)this).GetEnumerator());
        }

        public object Clone()
        {
            var copy = new Hashtable(Count);
            foreach (KeyValuePair<object, object> kv in (Dictionary<object, object>)this)
            {
                copy.Add(kv.Key, kv.Value);
            }
            return copy;
        }

        public override string ToString()
        {
            var b = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<object, object> kv in (Dictionary<object, object>)this)
            {
                if (!first)
                {
                    b.Append(", ");
                }
                first = false;
                b.Append('(').Append(kv.Key?.GetType().Name).Append(')').Append(kv.Key).Append('=')
                    .Append('(').Append(kv.Value?.GetType().Name).Append(')').Append(kv.Value);
            }
            return b.Append('}').ToString();
        }
    }

    public class DictionaryEntryEnumerator : IEnumerator<DictionaryEntry>
    {
        private readonly IDictionaryEnumerator enumerator;

        public DictionaryEntryEnumerator(IDictionaryEnumerator original)
        {
            enumerator = original;
        }

        public bool MoveNext() => enumerator.MoveNext();

        public void Reset() => enumerator.Reset();

        object IEnumerator.Current => (DictionaryEntry)enumerator.Current;

        public DictionaryEntry Current => (DictionaryEntry)enumerator.Current;

        public object Key => enumerator.Key;

        public object Value => enumerator.Value;

        public void Dispose()
        {
        }
    }
}

// Stand-in of the Photon client library: ExitGames.Client.Photon.Hashtable, a working key/value
// table. As in Photon, it is a Dictionary<object, object> whose indexer returns null for a missing
// key (and sets or replaces on write), and whose enumerator yields DictionaryEntry items.
using System.Collections;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public new object this[object key]
        {
            get
            {
                object value;
                TryGetValue(key, out value);
                return value;
            }
            set { base[key] = value; }
        }

        public new DictionaryEntryEnumerator GetEnumerator() => new DictionaryEntryEnumerator(((IDictionary)this).GetEnumerator());

        public override string ToString()
        {
            List<string> parts = new List<string>();
            foreach (object key in Keys)
            {
                parts.Add(key + "=" + this[key]);
            }
            return "{" + string.Join(", ", parts) + "}";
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

        public DictionaryEntry Current => (DictionaryEntry)enumerator.Current;

        object IEnumerator.Current => enumerator.Current;

        public void Dispose()
        {
        }
    }
}

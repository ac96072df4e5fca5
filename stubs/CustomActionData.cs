// Stand-in for the custom action data of WixToolset.Dtf.WindowsInstaller: key=value pairs kept
// in one string, separated by ';', where a ';' inside a value is written twice.
using System.Collections.Generic;
using System.Text;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// Parsing fills a dictionary one piece at a time and drops any piece with no '=' or with '='
    /// first, so it has no key. A repeated key keeps its last value. ToString writes the pairs back
    /// in the same escaped form.
    /// </summary>
    public class CustomActionData
    {
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();

        public CustomActionData()
        {
        }

        public CustomActionData(string keyValueList)
        {
            var pair = new StringBuilder();
            for (int i = 0; i < keyValueList.Length; i++)
            {
                if (keyValueList[i] != ';')
                {
                    pair.Append(keyValueList[i]);
                }
                else if (i + 1 < keyValueList.Length && keyValueList[i + 1] == ';')
                {
                    pair.Append(';');
                    i++;
                }
                else
                {
                    AddPair(pair.ToString());
                    pair.Clear();
                }
            }
            AddPair(pair.ToString());
        }

        private void AddPair(string pair)
        {
            int equals = pair.IndexOf('=');
            if (equals > 0)
            {
                Add(pair.Substring(0, equals), pair.Substring(equals + 1));
            }
        }

        public void Add(string key, string value)
        {
            data[key] = value;
        }

        /// <summary>
        /// A key that was never added reads as null.
        /// </summary>
        public string this[string key]
        {
            get { return data.TryGetValue(key, out string value) ? value : null; }
        }

        public override string ToString()
        {
            var pairs = new List<string>();
            foreach (var pair in data)
            {
                pairs.Add(pair.Key + "=" + (pair.Value ?? string.Empty).Replace(";", ";;"));
            }
            return string.Join(";", pairs);
        }
    }
}

// Stand-in for Unity's PlayerPrefs: kept in memory and written by Save (and at quit) to
// <persistentDataPath>/prefs, in the Linux player's XML layout (strings as Base64 of UTF-8).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return _values;
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(FilePath);
                foreach (XmlNode node in doc.SelectNodes("/unity_prefs/pref"))
                {
                    string name = node.Attributes?["name"]?.Value, inner = node.InnerText;
                    switch (node.Attributes?["type"]?.Value)
                    {
                        case "int": _values[name] = int.Parse(inner, CultureInfo.InvariantCulture); break;
                        case "float": _values[name] = float.Parse(inner, CultureInfo.InvariantCulture); break;
                        case "string": _values[name] = Encoding.UTF8.GetString(Convert.FromBase64String(inner)); break;
                    }
                }
                return _values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;

        public static void Save()
        {
            if (_values == null) return;
            var sb = new StringBuilder("<unity_prefs version_major=\"1\" version_minor=\"1\">\n");
            foreach (var pair in _values)
            {
                string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                string text = pair.Value is string s ? Convert.ToBase64String(Encoding.UTF8.GetBytes(s))
                    : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                sb.Append("\t<pref name=\"").Append(SecurityElementEscape(pair.Key)).Append("\" type=\"").Append(type).Append("\">")
                  .Append(text).Append("</pref>\n");
            }
            sb.Append("</unity_prefs>\n");
            File.WriteAllText(FilePath, sb.ToString());
        }

        private static string SecurityElementEscape(string s) => System.Security.SecurityElement.Escape(s);
    }
}

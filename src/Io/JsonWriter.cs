using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HoldfastCensus.Io
{
    /// <summary>
    /// Minimal forward-only JSON writer for the round report. Commas follow the nesting, so
    /// callers only open, name and close.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        // One entry per open object or array: whether it holds an item yet, so the next one
        // needs a comma.
        private readonly Stack<bool> _hasItem = new Stack<bool>();
        // A value right after its key takes no comma.
        private bool _afterKey;

        public JsonWriter Key(string name)
        {
            BeforeValue();
            WriteString(name);
            _sb.Append(':');
            _afterKey = true;
            return this;
        }

        public void BeginObject() { BeforeValue(); _sb.Append('{'); _hasItem.Push(false); }
        public void EndObject() { _hasItem.Pop(); _sb.Append('}'); }
        public void BeginArray() { BeforeValue(); _sb.Append('['); _hasItem.Push(false); }
        public void EndArray() { _hasItem.Pop(); _sb.Append(']'); }

        public void Str(string value) { BeforeValue(); WriteString(value); }
        public void Int(long value) { BeforeValue(); _sb.Append(value.ToString(CultureInfo.InvariantCulture)); }
        public void Bool(bool value) { BeforeValue(); _sb.Append(value ? "true" : "false"); }
        public void Dbl(double value) { BeforeValue(); _sb.Append(value.ToString("R", CultureInfo.InvariantCulture)); }

        public override string ToString() => _sb.ToString();

        private void BeforeValue()
        {
            if (_afterKey) { _afterKey = false; return; }
            if (_hasItem.Count == 0) return;
            if (_hasItem.Pop()) _sb.Append(',');
            _hasItem.Push(true);
        }

        private void WriteString(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') _sb.Append('\\').Append(c);
                else if (c < ' ') _sb.Append("\\u").Append(((int)c).ToString("x4"));
                else _sb.Append(c);
            }
            _sb.Append('"');
        }
    }
}

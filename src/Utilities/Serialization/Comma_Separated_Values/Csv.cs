using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuickImage.Utilities.Serialization.Comma_Separated_Values
{
    /// <summary>
    /// One line of comma-separated values. A field in double quotes may hold commas, line breaks
    /// and doubled quotes; fields are not trimmed. ToString gives the CSV text.
    /// </summary>
    public class Csv : IEnumerable<string>
    {
        private readonly List<string> _fields;

        public Csv()
        {
            _fields = new List<string>();
        }

        /// <summary>
        /// Parses one line; an empty or null text gives no fields.
        /// </summary>
        public Csv(string text)
        {
            _fields = Parse(text ?? string.Empty);
        }

        /// <summary>
        /// Wraps the given fields; a null field counts as empty.
        /// </summary>
        public Csv(IEnumerable<string> fields)
        {
            _fields = fields.Select(field => field ?? string.Empty).ToList();
        }

        public static explicit operator string[](Csv csv)
        {
            return csv?._fields.ToArray();
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return string.Join(",", _fields.Select(Quote));
        }

        private static string Quote(string field)
        {
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) == -1)
            {
                return field;
            }

            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// A quote toggles quoting wherever it stands, and a doubled quote inside quotes is a
        /// literal quote, so sloppy user text such as <c>a, "b,c"</c> still splits sensibly.
        /// </summary>
        private static List<string> Parse(string text)
        {
            var fields = new List<string>();
            if (text.Length == 0)
            {
                return fields;
            }

            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                        continue;
                    }

                    quoted = !quoted;
                    continue;
                }

                if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    continue;
                }

                field.Append(c);
            }

            fields.Add(field.ToString());
            return fields;
        }
    }
}

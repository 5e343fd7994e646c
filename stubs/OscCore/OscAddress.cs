// Stand-in for OscCore's address type (not served by the NuGet registry here): OSC 1.0 addresses
// and address patterns (?, *, [..] with ranges and !, {a,b}), matched through a regular expression.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace OscCore.Address
{
    public class OscAddress
    {
        readonly Regex regex;

        /// <summary>Throws ArgumentException where the text is neither an address nor a pattern.</summary>
        public OscAddress(string address)
        {
            if (string.IsNullOrEmpty(address) || address[0] != '/')
                throw new ArgumentException("An OSC address starts with '/'", nameof(address));
            IsLiteral = address.IndexOfAny("?*[]{}".ToCharArray()) < 0;
            regex = new Regex("^" + Translate(address) + "$", RegexOptions.CultureInvariant);
        }

        public bool IsLiteral { get; }

        public bool Match(string address) => regex.IsMatch(address);

        static string Translate(string pattern)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == ' ' || c == '#' || c == ']' || c == '}' || c == ',')
                    throw new ArgumentException($"Unexpected '{c}' in OSC address '{pattern}'");
                switch (c)
                {
                    case '?': sb.Append("[^/]"); break;
                    case '*': sb.Append("[^/]*"); break;
                    case '[':
                        int close = pattern.IndexOf(']', i + 1);
                        if (close < 0) throw new ArgumentException($"Unclosed '[' in OSC address '{pattern}'");
                        string set = pattern.Substring(i + 1, close - i - 1);
                        bool negate = set.StartsWith('!');
                        if (negate) set = set.Substring(1);
                        if (set.Length == 0) throw new ArgumentException($"Empty '[]' in OSC address '{pattern}'");
                        sb.Append(negate ? "[^/" : "[").Append(EscapeSet(set)).Append(']');
                        i = close;
                        break;
                    case '{':
                        int end = pattern.IndexOf('}', i + 1);
                        if (end < 0) throw new ArgumentException($"Unclosed '{{' in OSC address '{pattern}'");
                        var options = pattern.Substring(i + 1, end - i - 1).Split(',');
                        sb.Append("(?:").Append(string.Join("|", Array.ConvertAll(options, Regex.Escape))).Append(')');
                        i = end;
                        break;
                    default: sb.Append(Regex.Escape(c.ToString())); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Keeps a-z ranges; a '-' at either end is a plain character.</summary>
        static string EscapeSet(string set)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < set.Length; i++)
            {
                bool range = set[i] == '-' && i > 0 && i < set.Length - 1;
                sb.Append(range ? "-" : Regex.Escape(set[i].ToString()).Replace("-", @"\-"));
            }
            return sb.ToString();
        }
    }
}

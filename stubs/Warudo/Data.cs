// Stand-in for the host program's picker lists (Warudo.Core.Data): what an AutoComplete input
// offers, or a message in its place.
using System.Collections.Generic;
using System.Linq;

namespace Warudo.Core.Data
{
    public class AutoCompleteEntry
    {
        public string label;
        public string value;
    }

    public class AutoCompleteList
    {
        public string message;
        public List<AutoCompleteEntry> entries = new List<AutoCompleteEntry>();

        public static AutoCompleteList Message(string message) => new AutoCompleteList { message = message };
    }

    public static class AutoCompleteListExtensions
    {
        public static AutoCompleteList ToAutoCompleteList(this IEnumerable<AutoCompleteEntry> entries) =>
            new AutoCompleteList { entries = entries.ToList() };
    }
}

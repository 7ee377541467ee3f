/*
 * A search field counts as searching only when its text has at least one non-whitespace character.
 */
using AppKit;

namespace PresentationMac
{
    public static class NSSearchFieldExtensions
    {
        public static bool IsSearching(this NSSearchField searchField)
        {
            return !string.IsNullOrWhiteSpace(searchField.StringValue);
        }
    }
}

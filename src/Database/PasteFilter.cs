using System.Collections.Generic;

namespace AnyPaste.Core.Database
{
    /// <summary>
    /// Describes the user-controlled filters applied to paste queries.
    /// Holds references to the filter state; does not snapshot.
    /// </summary>
    public sealed record PasteFilter
    {
        /// <summary>
        /// Must not be null, since IsEmpty reads its Length.
        /// </summary>
        public string SearchText { get; init; } = "";

        /// <summary>
        /// Empty set means no type filter is applied. Never interpreted as
        /// "no types" — use <see cref="IsEmpty"/> to test for the no-filter case.
        /// </summary>
        public HashSet<PasteType> Types { get; init; } = new();

        /// <summary>
        /// Like Types, an empty set applies no tag filter.
        /// </summary>
        public HashSet<long> TagIds { get; init; } = new();

        public bool FavoritesOnly { get; init; }

        /// <summary>
        /// True only when all four filters are at their defaults. Whitespace-only search text still
        /// counts as a filter, because only Length is checked.
        /// </summary>
        public bool IsEmpty =>
            SearchText.Length == 0 &&
            Types.Count == 0 &&
            TagIds.Count == 0 &&
            !FavoritesOnly;
    }
}

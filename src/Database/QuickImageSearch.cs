/*
 * Declares combinable search option flags and a separate None/All/Any search mode.
 */
using System;

namespace QuickImage.Database
{
    [Flags]
    public enum QuickImageSearchParameters
    {
        None = 0,
        /// <summary>
        /// Each flag is its own bit, so CaseSensitive | Split equals 5.
        /// </summary>
        CaseSensitive = 1 << 0,
        Metadata = 1 << 1,
        Split = 1 << 2,
    }

    public enum QuickImageSearchType
    {
        None,
        All,
        Any
    }
}

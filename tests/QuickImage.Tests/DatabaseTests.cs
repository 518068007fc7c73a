/*
 * Runs tag editing and keyword search of QuickImageDatabase against the catalogue file. Records
 * are added under paths in a temporary folder named by a fresh GUID, and the tests write no image
 * files there. AddAsync gives each record fixed hash bytes and a blank 8 by 8 bitmap. TagsAsync
 * sorts tags ordinally, so the order in which the catalogue returns them does not matter.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuickImage.Database;
using Shipwreck.Phash;
using Xunit;

namespace QuickImage.Tests
{
    /// <summary>
    /// The catalogue's tag and search rules against the real SQLite file.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own database
        /// object.
        /// </summary>
        private readonly QuickImageDatabase _database = new QuickImageDatabase(CancellationToken.None);
        /// <summary>
        /// The GUID keeps this test's paths apart from records that earlier runs or other tests
        /// left in the catalogue.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "quickimage-db-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public async Task TagsAreMergedRemovedAndStripped()
        {
            var file = await AddAsync("tags.png", "a", "b,c");

            // Existing tags stay, repeats and empty ones are dropped.
            Assert.True(await _database.AddTagsAsync(file, new[] { "c", "a", "", null }, CancellationToken.None));
            // Ordinal sorting puts "a", then "b,c", then "c"; the comma stays inside one tag
            // rather than splitting it.
            Assert.Equal(new[] { "a", "b,c", "c" }, await TagsAsync(file));

            // Removing a tag the image lacks, such as "absent", does not make the call return
            // false.
            Assert.True(await _database.RemoveTagsAsync(file, new[] { "a", "absent" }, CancellationToken.None));
            Assert.Equal(new[] { "b,c", "c" }, await TagsAsync(file));

            // Stripping empties the tag list but keeps the image record, as the next assertion
            // checks.
            Assert.True(await _database.StripTagsAsync(file, CancellationToken.None));
            Assert.Empty(await TagsAsync(file));
            Assert.NotNull(await _database.GetImageAsync(file, CancellationToken.None));
        }

        [Theory]
        [InlineData("red|sky", QuickImageSearchType.All, QuickImageSearchParameters.None, "two")]
        [InlineData("red|sky", QuickImageSearchType.All, QuickImageSearchParameters.CaseSensitive, "")]
        [InlineData("Red Car|sky", QuickImageSearchType.All, QuickImageSearchParameters.CaseSensitive, "one")]
        [InlineData("sky", QuickImageSearchType.Any, QuickImageSearchParameters.None, "one|two")]
        [InlineData("Sky|boat", QuickImageSearchType.Any, QuickImageSearchParameters.CaseSensitive, "two|harbour")]
        [InlineData("car", QuickImageSearchType.All, QuickImageSearchParameters.None, "")]
        [InlineData("car", QuickImageSearchType.All, QuickImageSearchParameters.Split, "one")]
        [InlineData("red car", QuickImageSearchType.Any, QuickImageSearchParameters.Split, "one|two")]
        [InlineData("harb|our", QuickImageSearchType.All, QuickImageSearchParameters.None, "")]
        [InlineData("harb|our", QuickImageSearchType.All, QuickImageSearchParameters.Metadata, "harbour")]
        [InlineData("HARB|untag", QuickImageSearchType.Any, QuickImageSearchParameters.Metadata, "harbour")]
        [InlineData("HARB", QuickImageSearchType.Any, QuickImageSearchParameters.Metadata | QuickImageSearchParameters.CaseSensitive, "")]
        [InlineData("", QuickImageSearchType.All, QuickImageSearchParameters.None, "one|two|harbour")]
        [InlineData("", QuickImageSearchType.Any, QuickImageSearchParameters.None, "")]
        public async Task SearchMatchesTagsByTypeCaseFileNameAndSplitWords(string keywords, QuickImageSearchType type, QuickImageSearchParameters parameters, string expected)
        {
            // Search runs over the whole catalogue, so the results are narrowed to these four
            // files before comparing.
            var files = new[]
            {
                await AddAsync("one.png", "Red Car", "sky"),
                await AddAsync("two.png", "red", "Sky"),
                await AddAsync("harbour.png", "boat"),
                // An image without tags is never found, not even by its name.
                await AddAsync("untagged.png")
            };

            // Keywords are split at '|' with empty entries dropped, so "" gives no keywords; then
            // All matches every tagged image and Any matches none. With Metadata, "harb" and "our"
            // both match the name harbour although its only tag is "boat", and adding
            // CaseSensitive makes "HARB" miss it.
            var found = await _database.Search(keywords.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), type, parameters, CancellationToken.None)
                .Select(image => image.File).Where(files.Contains).Select(Path.GetFileNameWithoutExtension).ToArrayAsync();

            // Both sides are sorted by name because the catalogue's result order is not part of
            // the rule.
            Assert.Equal(expected.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(name => name), found.OrderBy(name => name));
        }

        private async Task<string> AddAsync(string name, params string[] tags)
        {
            var file = Path.Combine(_folder, name);
            // Fails the test unless the record is reported as added.
            Assert.True(await _database.AddImageAsync(file, new Digest { Coefficients = new byte[] { 4, 5, 6 } }, tags, new Bitmap(8, 8), CancellationToken.None));
            return file;
        }

        private async Task<string[]> TagsAsync(string file) =>
            (await _database.GetTags(file, CancellationToken.None).ToArrayAsync()).OrderBy(tag => tag, StringComparer.Ordinal).ToArray();
    }
}

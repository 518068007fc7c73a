/*
 * Checks the comparers that order the image list. The theory builds items whose Text is the bare
 * name and whose Name is the full path in a temporary folder, sorts them with Array.Sort, and
 * compares the resulting text order. Only big.png is written to disk, so gone.png covers the
 * missing-file case. The fact stores three perceptual digests in the catalogue, loads them into
 * the perception sorter, and checks that items follow each other by likeness, with undigested
 * items last.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Database;
using QuickImage.ImageListViewSorters;
using Shipwreck.Phash;
using Xunit;

namespace QuickImage.Tests
{
    public class SorterTests
    {
        /// <summary>
        /// Size: a missing file counts as empty; type: extensions without regard to case, then
        /// names, a name without extension first; name: without regard to case.
        /// </summary>
        [Theory]
        [InlineData("size", "gone.png big.png", "big.png gone.png")]
        [InlineData("size descending", "big.png gone.png", "gone.png big.png")]
        [InlineData("type", "noext c.jpg a.png b.PNG", "b.PNG a.png noext c.jpg")]
        [InlineData("name", "a.png B.png", "B.png a.png")]
        public void ComparersOrderItems(string sorter, string expected, string items)
        {
            using var folder = new TestFolder();
            // A hundred bytes give big.png a size above gone.png, which has no file and so counts
            // as zero; ascending puts gone.png first.
            File.WriteAllBytes(Path.Combine(folder.Path, "big.png"), new byte[100]);
            // Any other sorter text, here "name", falls through to the name comparer.
            IComparer comparer = sorter switch
            {
                "size" => new SizeImageListViewItemSorter(SortOrder.Ascending),
                "size descending" => new SizeImageListViewItemSorter(SortOrder.Descending),
                "type" => new TypeImageListViewItemSorter(),
                _ => new NameImageListViewItemSorter()
            };
            // Text is what the assertion reads; Name carries the full path under the test folder,
            // where big.png exists and gone.png does not.
            var list = items.Split(' ').Select(name => new ListViewItem(name) { Name = Path.Combine(folder.Path, name) }).ToArray();

            Array.Sort(list, comparer);

            Assert.Equal(expected, string.Join(" ", list.Select(item => item.Text)));
        }

        [Fact]
        public async Task PerceptionChainsAlikeDigestsAndPutsItemsWithoutOneLast()
        {
            using var folder = new TestFolder();
            var database = new QuickImageDatabase(CancellationToken.None);
            var names = new[] { "first", "unlike", "alike", "b-unhashed", "a-unhashed" };
            // The third digest is within 3 of the first in every coefficient, and the second is
            // far from both; only the first three items get a digest, so the two "unhashed" names
            // have none.
            var digests = new[] { new byte[] { 10, 200, 30, 90, 60 }, new byte[] { 200, 10, 10, 10, 200 }, new byte[] { 12, 198, 33, 88, 61 } };
            var items = names.Select(name => new ListViewItem(name) { Name = Path.Combine(folder.Path, name) }).ToList();
            for (var i = 0; i < digests.Length; i++)
            {
                Assert.True(await database.AddImageAsync(items[i].Name, new Digest { Coefficients = digests[i] }, new string[0], new System.Drawing.Bitmap(4, 4), CancellationToken.None));
            }
            var sorter = new PerceptionImageListViewItemSorter(items, database, CancellationToken.None);

            // The digests are loaded from the catalogue before sorting begins.
            await sorter.LoadAsync();
            var sorted = items.ToArray();
            Array.Sort(sorted, sorter);

            // first is followed by its nearest digest, alike, then by unlike; the two items
            // without a digest come last, with a-unhashed before b-unhashed although they were
            // listed the other way round.
            Assert.Equal("first alike unlike a-unhashed b-unhashed", string.Join(" ", sorted.Select(item => item.Text)));
        }
    }
}

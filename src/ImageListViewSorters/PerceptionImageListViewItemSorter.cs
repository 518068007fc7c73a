using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Database;
using Shipwreck.Phash;

namespace QuickImage.ImageListViewSorters
{
    /// <summary>
    /// Puts visually alike images next to each other. LoadAsync must be awaited before sorting: it
    /// reads the digests from the database and ranks the items as a greedy nearest-neighbour
    /// chain by cross-correlation. Items without a digest come last, ordered by name.
    /// </summary>
    public class PerceptionImageListViewItemSorter : IComparer
    {
        private readonly List<ListViewItem> _items;
        private readonly QuickImageDatabase _database;
        private readonly CancellationToken _cancellationToken;
        private Dictionary<ListViewItem, int> _ranks = new Dictionary<ListViewItem, int>();

        public PerceptionImageListViewItemSorter(List<ListViewItem> items, QuickImageDatabase database, CancellationToken cancellationToken)
        {
            _items = items;
            _database = database;
            _cancellationToken = cancellationToken;
        }

        public async Task LoadAsync()
        {
            var files = _items.Select(item => (Item: item, File: item.Name)).ToList();
            var hashed = new List<(ListViewItem Item, Digest Digest)>();
            foreach (var (item, file) in files)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var digest = await _database.GetHash(file, _cancellationToken);
                if (digest?.Coefficients != null)
                {
                    hashed.Add((item, digest));
                }
            }

            _cancellationToken.ThrowIfCancellationRequested();

            // Quadratic in the number of items, so it runs off the calling (UI) thread.
            var order = await Task.Run(() => Chain(hashed, _cancellationToken), _cancellationToken);
            var ranks = new Dictionary<ListViewItem, int>();
            foreach (var item in order)
            {
                ranks[item] = ranks.Count;
            }

            _ranks = ranks;
        }

        public int Compare(object x, object y)
        {
            var itemX = x as ListViewItem;
            var itemY = y as ListViewItem;
            var rankX = itemX != null && _ranks.TryGetValue(itemX, out var foundX) ? foundX : int.MaxValue;
            var rankY = itemY != null && _ranks.TryGetValue(itemY, out var foundY) ? foundY : int.MaxValue;
            if (rankX != rankY)
            {
                return rankX.CompareTo(rankY);
            }

            if (itemX == null || itemY == null)
            {
                return itemX == null ? (itemY == null ? 0 : 1) : -1;
            }

            return string.Compare(itemX.Text, itemY.Text, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Starts with the first item and repeatedly appends the remaining item most alike to the
        /// last one placed; ties go to the earlier item.
        /// </summary>
        private static List<ListViewItem> Chain(List<(ListViewItem Item, Digest Digest)> hashed, CancellationToken cancellationToken)
        {
            var order = new List<ListViewItem>(hashed.Count);
            if (hashed.Count == 0)
            {
                return order;
            }

            var remaining = new List<(ListViewItem Item, Digest Digest)>(hashed);
            var last = remaining[0];
            remaining.RemoveAt(0);
            order.Add(last.Item);
            while (remaining.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var best = 0;
                var bestCorrelation = double.NegativeInfinity;
                for (var i = 0; i < remaining.Count; i++)
                {
                    var correlation = ImagePhash.GetCrossCorrelation(last.Digest, remaining[i].Digest);
                    if (correlation > bestCorrelation)
                    {
                        best = i;
                        bestCorrelation = correlation;
                    }
                }

                last = remaining[best];
                remaining.RemoveAt(best);
                order.Add(last.Item);
            }

            return order;
        }
    }
}

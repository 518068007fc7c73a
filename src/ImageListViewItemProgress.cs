/*
 * Reports the outcome for one item of a list operation. The base type carries the item and a
 * success flag. The failure subclass adds an optional exception, and the success subclass adds
 * tags and a settable check flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickImage
{
    public class ImageListViewItemProgress<T>
    {
        public ImageListViewItemProgress(T item, bool success)
        {
            Item = item;
            Success = success;
        }

        public T Item { get; }

        public bool Success { get; }
    }

    public class ImageListViewItemProgressFailure<T> : ImageListViewItemProgress<T>
    {
        public ImageListViewItemProgressFailure(T item, Exception exception) : base(item, false)
        {
            Exception = exception;
        }

        /// <summary>
        /// Leaves Exception null, so code reading a failure must allow for a missing cause.
        /// </summary>
        public ImageListViewItemProgressFailure(T item) : base(item, false)
        {
        }

        public Exception Exception { get; }
    }

    public class ImageListViewItemProgressSuccess<T> : ImageListViewItemProgress<T>
    {
        /// <summary>
        /// Defaults to an empty sequence, so a success built without tags exposes no null tags
        /// unless null is passed explicitly.
        /// </summary>
        public IEnumerable<string> Tags { get; } = Enumerable.Empty<string>();

        public ImageListViewItemProgressSuccess(T item) : base(item, true)
        {
        }

        public ImageListViewItemProgressSuccess(T item, IEnumerable<string> tags) : base(item, true)
        {
            Tags = tags;
        }

        public ImageListViewItemProgressSuccess(T item, IEnumerable<string> tags, bool check) : this(item, tags)
        {
            Check = check;
        }

        public bool Check { get; set; }
    }
}

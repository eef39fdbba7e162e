/*
 * Presents one fixed value as a read-only list through the non-generic and generic collection and
 * list interfaces. Every member besides the constructor is an explicit interface implementation,
 * so callers must reach it through an interface reference. Reads report a count of 1 and accept
 * only index 0. Each mutating member throws NotSupportedException. Enumeration goes through a
 * nested enumerator that yields the stored value once.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using Device = SharpDX.Direct3D11.Device;
using Matrix = System.Numerics.Matrix4x4;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Image = System.Drawing.Image;

namespace WelroVo
{
    internal sealed class SingleItemList<T> : System.Collections.IEnumerable, System.Collections.ICollection, System.Collections.IList, System.Collections.Generic.IEnumerable<T>, System.Collections.Generic.IReadOnlyCollection<T>, System.Collections.Generic.IReadOnlyList<T>, System.Collections.Generic.ICollection<T>, System.Collections.Generic.IList<T>
    {
        /// <summary>
        /// The single element, set at construction and never changed; it may be null or default(T)
        /// and is returned as is.
        /// </summary>
        private readonly T item;

        public SingleItemList(T value)
        {
            item = value;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Each call makes a new enumerator, so separate loops over the same list do not share
            // the moved flag.
            return (new SingleItemList<T>.SingleItemEnumerator(item));
        }

        int System.Collections.ICollection.Count
        {
            get
            {
                return (1);
            }
        }

        bool System.Collections.ICollection.IsSynchronized
        {
            get
            {
                return (false);
            }
        }

        object System.Collections.ICollection.SyncRoot
        {
            get
            {
                // SyncRoot is the list itself, so locking on it only coordinates with other code
                // that locks on this same instance.
                return (this);
            }
        }

        void System.Collections.ICollection.CopyTo(System.Array array, int index)
        {
            // Writes only the one element at index; Array.SetValue throws if index lies outside
            // the array or the array's element type cannot hold T.
            array.SetValue(item, index);
        }

        object System.Collections.IList.this[int index]
        {
            get
            {
                // Only index 0 is valid; for example, index 1 or -1 throws
                // IndexOutOfRangeException.
                if (index != 0)
                {
                    throw (new System.IndexOutOfRangeException());
                }

                return (item);
            }
            set
            {
                // The setter throws even for index 0, matching IsReadOnly returning true.
                throw (new System.NotSupportedException());
            }
        }

        bool System.Collections.IList.IsFixedSize
        {
            get
            {
                return (true);
            }
        }

        bool System.Collections.IList.IsReadOnly
        {
            get
            {
                return (true);
            }
        }

        int System.Collections.IList.Add(object value)
        {
            throw (new System.NotSupportedException());
        }

        void System.Collections.IList.Clear()
        {
            throw (new System.NotSupportedException());
        }

        bool System.Collections.IList.Contains(object value)
        {
            // The cast (T)value throws InvalidCastException when value is of another type, and
            // NullReferenceException when value is null and T is a non-nullable value type.
            return (System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, (T)value));
        }

        int System.Collections.IList.IndexOf(object value)
        {
            // Uses the same cast as Contains; returns 0 on a match and -1 otherwise, e.g. for a
            // list holding 5, IndexOf(5) is 0 and IndexOf(6) is -1.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, (T)value))
            {
                return (0);
            }

            return (-1);
        }

        void System.Collections.IList.Insert(int index, object value)
        {
            throw (new System.NotSupportedException());
        }

        void System.Collections.IList.Remove(object value)
        {
            throw (new System.NotSupportedException());
        }

        void System.Collections.IList.RemoveAt(int index)
        {
            throw (new System.NotSupportedException());
        }

        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator()
        {
            return (new SingleItemList<T>.SingleItemEnumerator(item));
        }

        int System.Collections.Generic.IReadOnlyCollection<T>.Count
        {
            get
            {
                return (1);
            }
        }

        T System.Collections.Generic.IReadOnlyList<T>.this[int index]
        {
            get
            {
                if (index != 0)
                {
                    throw (new System.IndexOutOfRangeException());
                }

                return (item);
            }
        }

        int System.Collections.Generic.ICollection<T>.Count
        {
            get
            {
                return (1);
            }
        }

        bool System.Collections.Generic.ICollection<T>.IsReadOnly
        {
            get
            {
                return (true);
            }
        }

        void System.Collections.Generic.ICollection<T>.Add(T value)
        {
            throw (new System.NotSupportedException());
        }

        void System.Collections.Generic.ICollection<T>.Clear()
        {
            throw (new System.NotSupportedException());
        }

        bool System.Collections.Generic.ICollection<T>.Contains(T value)
        {
            // The default comparer is used, so a T implementing IEquatable<T> decides equality
            // itself, and two nulls compare equal.
            return (System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value));
        }

        void System.Collections.Generic.ICollection<T>.CopyTo(T[] array, int index)
        {
            // Throws IndexOutOfRangeException when index is past the end of array; only the one
            // element is copied.
            array[index] = item;
        }

        bool System.Collections.Generic.ICollection<T>.Remove(T value)
        {
            // Throws rather than returning false, even when value is not the stored item.
            throw (new System.NotSupportedException());
        }

        T System.Collections.Generic.IList<T>.this[int index]
        {
            get
            {
                if (index != 0)
                {
                    throw (new System.IndexOutOfRangeException());
                }

                return (item);
            }
            set
            {
                throw (new System.NotSupportedException());
            }
        }

        int System.Collections.Generic.IList<T>.IndexOf(T value)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value))
            {
                return (0);
            }

            return (-1);
        }

        void System.Collections.Generic.IList<T>.Insert(int index, T value)
        {
            throw (new System.NotSupportedException());
        }

        void System.Collections.Generic.IList<T>.RemoveAt(int index)
        {
            throw (new System.NotSupportedException());
        }

        /// <summary>
        /// Yields the stored item exactly once per pass, with moved tracking whether that pass has
        /// happened.
        /// </summary>
        private sealed class SingleItemEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<T>
        {
            private readonly T item;
            /// <summary>
            /// False until MoveNext first returns true; Reset sets it back to false.
            /// </summary>
            private bool moved;

            public SingleItemEnumerator(T value)
            {
                item = value;
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    // Current returns the item in every state, even before the first MoveNext or
                    // after the end, instead of throwing.
                    return (item);
                }
            }

            T System.Collections.Generic.IEnumerator<T>.Current
            {
                get
                {
                    return (item);
                }
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                // The first call sets moved and returns true; every later call returns false until
                // Reset.
                if (moved)
                {
                    return (false);
                }

                moved = true;
                return (true);
            }

            void System.Collections.IEnumerator.Reset()
            {
                // Clearing the flag lets the next MoveNext yield the item again.
                moved = false;
            }

            /// <summary>
            /// The enumerator holds no resources, so Dispose does nothing.
            /// </summary>
            void System.IDisposable.Dispose()
            {
            }
        }
    }
}

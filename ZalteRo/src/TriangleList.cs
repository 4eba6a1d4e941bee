/*
 * A typed ICollection<Triangle> over a non-generic ArrayList, casting elements back to Triangle
 * when they are read. It adds an indexer that returns null on an empty list, and + and - operators
 * that modify the left-hand list in place and return that same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class TriangleList : ICollection<Triangle>
    {
        #region Declarations
        //The triangle objects held by the list
        private ArrayList triangleArray = new ArrayList();
        #endregion

        #region Mutator methods

        //Adds a triangle to the list
        public void Add(Triangle triangle) { triangleArray.Add(triangle); }

        /// <summary>
        /// Elements at and after index shift up by one.
        /// </summary>
        public void Insert(int index, Triangle triangle) { triangleArray.Insert(index, triangle); }

        //Clears the list
        public void Clear() { triangleArray.Clear(); }

        /// <summary>
        /// Membership uses the elements' Equals, as ArrayList does.
        /// </summary>
        public bool Contains(Triangle triangle) { return (triangleArray.Contains(triangle)); }

        public void CopyTo(Triangle[] array, int arrayIndex) { triangleArray.CopyTo(array, arrayIndex); }

        public int Count { get { return triangleArray.Count; } }

        public bool IsReadOnly { get { return triangleArray.IsReadOnly; } }

        /// <summary>
        /// The Contains check is what lets this return false for an absent triangle. Only the first
        /// matching occurrence is removed.
        /// </summary>
        public bool Remove(Triangle triangle) { if (!triangleArray.Contains(triangle)) return false; triangleArray.Remove(triangle); return true; }

        /// <summary>
        /// This is a deferred iterator: each element is cast as it is reached, and changing the
        /// list mid-iteration makes the ArrayList enumerator throw.
        /// </summary>
        public IEnumerator<Triangle> GetEnumerator()
        {
            foreach (Triangle triangle in triangleArray)
            {
                yield return triangle;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return triangleArray.GetEnumerator();
        }


        /// <summary>
        /// Any index returns null while the list is empty. Otherwise, an out-of-range index throws
        /// from ArrayList.
        /// </summary>
        public Triangle this[int index]
        {
            get
            {
                if (triangleArray.Count == 0)
                {
                    return null;
                }
                return (Triangle)(triangleArray[index]);
            }
        }

        //Operator Overrides

        public static TriangleList operator +(TriangleList list, Triangle triangle)
        {
            // The operand is modified in place, so both a + t and a = a + t add t to a.
            list.Add(triangle);
            return list;
        }

        /// <summary>
        /// Removing an absent triangle leaves the list unchanged.
        /// </summary>
        public static TriangleList operator -(TriangleList list, Triangle triangle)
        {
            list.Remove(triangle);
            return list;
        }

        #endregion
    }
}

/*
 * Stores RalmeVel player inputs in an untyped ArrayList and exposes them through
 * ICollection<RalmeVel>, an int indexer, and + and - operators. Those operators change the list in
 * place and return the same list. UpdateAll calls Update on each non-null entry in index order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ZalteRo
{
    /// <summary>
    /// A typed collection over an untyped ArrayList, so elements are cast back to RalmeVel
    /// whenever they are read.
    /// </summary>
    public class RalmeVelArrayList : ICollection<RalmeVel>, IEnumerable<RalmeVel>, IEnumerable
    {
        //Inner array
        ArrayList inputArray = new ArrayList();

        //Methods

        #region Implementation of ICollection<RalmeVel>, IEnumerable<RalmeVel>, IEnumerable

        public void CopyTo(RalmeVel[] a, int index)
        {
            inputArray.CopyTo(a, index);
        }

        public int Count
        {
            get { return inputArray.Count; }
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public IEnumerator<RalmeVel> GetEnumerator()
        {
            foreach (RalmeVel input in inputArray)
            {
                yield return input;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return inputArray.GetEnumerator();
        }

        public void Add(RalmeVel input)
        {
            inputArray.Add(input);
        }

        public void Insert(int index, RalmeVel input)
        {
            inputArray.Insert(index, input);
        }

        public void Clear()
        {
            inputArray.Clear();
        }

        public bool Contains(RalmeVel input)
        {
            return inputArray.Contains(input);
        }

        public bool Remove(RalmeVel input)
        {
            // The Contains check supplies the bool result. ArrayList.Remove drops only the first
            // match, so a duplicate entry needs one call per copy.
            if (!inputArray.Contains(input))
                return false;

            inputArray.Remove(input);
            return true;
        }

        public RalmeVel this[int index]
        {
            // Indexes follow insertion order, so DravaDorPlayers can index by (int)PlayerIndex
            // because it adds players One to Four in that order.
            get { return (RalmeVel)inputArray[index]; }
        }

        public bool IsReadOnly
        {
            get { return inputArray.IsReadOnly; }
        }

        #endregion

        //Operators
        public static RalmeVelArrayList operator +(RalmeVelArrayList list, RalmeVel input)
        {
            // The left operand is changed and returned, so playerInputs += x adds to the existing
            // list rather than building a copy.
            list.Add(input);
            return list;
        }

        public static RalmeVelArrayList operator -(RalmeVelArrayList list, RalmeVel input)
        {
            // Removing an input that is absent leaves the list unchanged, and no error is raised.
            list.Remove(input);
            return list;
        }

        public void UpdateAll()
        {
            for (int i = 0; i < inputArray.Count; ++i)
            {
                // The "as" cast skips entries that are null.
                RalmeVel inputPlayer = inputArray[i] as RalmeVel;
                if (inputPlayer != null)
                    inputPlayer.Update();
            }
        }
    }
}

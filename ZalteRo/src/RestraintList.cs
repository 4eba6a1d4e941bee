#region Using Statements
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace ZalteRo
{
    /// <summary>
    /// A list of restraint fields representing generic force fields
    /// that exert influence on the behavior of the objects in which they
    /// are embedded. The simplest is a directional restraint that exerts
    /// the same force no matter where in the root coordinate system the object
    /// might be, but other restraints could use bounding spheres to create 
    /// a radial force field surrounding a point.
    /// </summary>
    public class RestraintList : ICollection<Restraint>
    {
        /// <summary>
        /// Underlying data structure for the list.
        /// </summary>
        private System.Collections.ArrayList restraintArray =
            new System.Collections.ArrayList();

        #region ICollection Members

        /// <summary>
        /// Add a restraint to the list.
        /// </summary>
        /// <param name="restraint"></param>
        public void Add(Restraint restraint)
        {
            // Backed by a non-generic ArrayList, so null and duplicates are accepted and items are
            // cast on the way out.
            restraintArray.Add(restraint);
        }

        /// <summary>
        /// Insert a restraint at a given location in the list.
        /// </summary>
        public void Insert(int index, Restraint restraint)
        {
            // ArrayList.Insert throws when index is negative or greater than Count.
            restraintArray.Insert(index, restraint);
        }

        /// <summary>
        /// Remove all restraints from the list.
        /// </summary>
        public void Clear()
        {
            restraintArray.Clear();
        }

        /// <summary>
        /// Returns whether or not the restraints contains the given restraint.
        /// </summary>
        /// <param name="restraint"></param>
        /// <returns></returns>
        public bool Contains(Restraint restraint)
        {
            return restraintArray.Contains(restraint);
        }

        /// <summary>
        /// Copies the restraints to another array
        /// </summary>
        /// <param name="array">Array to contain copied elements.</param>
        /// <param name="arrayIndex">Position to begin copying</param>
        public void CopyTo(Restraint[] array, int arrayIndex)
        {
            restraintArray.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Number of restraints in this ArrayList
        /// </summary>
        public int Count
        {
            get { return restraintArray.Count; }
        }

        /// <summary>
        /// Returns whether or not this collection is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return restraintArray.IsReadOnly; }
        }

        /// <summary>
        /// Remove a specified restraint from the list of restraints.
        /// </summary>
        /// <param name="restraint">The restraint to remove.</param>
        public bool Remove(Restraint restraint)
        {
            // Only the first equal entry is removed.
            if (!restraintArray.Contains(restraint))
                return false;

            restraintArray.Remove(restraint);
            return true;
        }
        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator to step through this collection
        /// </summary>
        /// <returns>A new IEnumerator.</returns>
        public IEnumerator<Restraint> GetEnumerator()
        {
            // The cast fails if anything other than a Restraint were stored; every public add path
            // takes a Restraint.
            foreach (Restraint restraint in restraintArray)
                yield return restraint;
        }

        /// <summary>
        /// Gets an instance of IEnumerator
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.restraintArray.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Fetches the Restraint at a given index, or null if the list is empty.
        /// </summary>
        public Restraint this[int index]
        {
            get
            {
                // An empty list gives null for any index, but a non-empty list still throws on an
                // index that is out of range.
                if (restraintArray.Count == 0)
                    return null;
                else
                    return (Restraint)restraintArray[index];
            }
        }

        #region Operator Members
        /// <summary>
        /// Append a single restraint to the existing list.
        /// </summary>
        /// <param name="list">Restraint List Object</param>
        /// <param name="restraint">New Restraint to be added to the List</param>
        /// <returns>RestraintList</returns>
        public static RestraintList operator +(RestraintList list, Restraint restraint)
        {
            // Modifies and returns the same instance, so a += r changes every other reference to
            // that list too.
            list.Add(restraint);
            return list;
        }

        /// <summary>
        /// Subracts a single Restraint from the RestraintList
        /// </summary>
        /// <param name="list">Restraint List Object</param>
        /// <param name="restraint">Restraint to be removed from the List</param>
        /// <returns>RestraintList</returns>
        public static RestraintList operator -(RestraintList list, Restraint restraint)
        {
            list.Remove(restraint);
            return list;
        }
        #endregion
    }
}

/*
 * Describes collisions as events and keeps them in a list. Each event holds a normal, an optional
 * momentum and mass, and a type that follows from which constructor builds it. CollisionEventList
 * puts an untyped ArrayList behind ICollection<CollisionEvent>, so every read casts back to
 * CollisionEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class CollisionEventList : ICollection<CollisionEvent>
    {
        private ArrayList collisionArray = new ArrayList();

        public void Add(CollisionEvent collision)
        {
            collisionArray.Add(collision);
        }

        public void Insert(int index, CollisionEvent collision)
        {
            collisionArray.Insert(index, collision);
        }

        public void Clear()
        {
            collisionArray.Clear();
        }

        public bool Contains(CollisionEvent collision)
        {
            return collisionArray.Contains(collision);
        }

        public void CopyTo(CollisionEvent[] array, int arrayIndex)
        {
            collisionArray.CopyTo(array, arrayIndex);
        }


        public int Count
        {
            get { return collisionArray.Count; }
        }

        public bool IsReadOnly
        {
            get { return collisionArray.IsReadOnly; }
        }

        public bool Remove(CollisionEvent collision)
        {
            collisionArray.Remove(collision);
            return true;
        }

        public IEnumerator<CollisionEvent> GetEnumerator()
        {
            foreach (CollisionEvent collision in collisionArray)
            {
                yield return collision;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return collisionArray.GetEnumerator();
        }

        public CollisionEvent this[int index]
        {
            // An empty list yields null for any index, while an index out of range on a non-empty
            // list throws from ArrayList.
            get { if (collisionArray.Count == 0) { return null; } return (CollisionEvent)collisionArray[index]; }
        }

        /// <summary>
        /// Changes the given list in place and returns that same instance, so list += e adds to the
        /// existing list rather than making a copy; the - operator works the same way.
        /// </summary>
        public static CollisionEventList operator +(CollisionEventList list, CollisionEvent collision)
        {
            list.Add(collision);
            return list;
        }

        public static CollisionEventList operator -(CollisionEventList list, CollisionEvent collision)
        {
            list.Remove(collision);
            return list;
        }
    }

    public class CollisionEvent
    {
        public Vector3 normal;
        public Vector3 momentum;
        public CollisionEventType type;
        /// <summary>
        /// Keeps its default of 1 for Solid and MovingSolid events, whose constructors take no
        /// mass.
        /// </summary>
        public float mass = 1;
        public CollisionEvent(CollisionEventType type, Vector3 normal, Vector3 momentum, float mass)
        {
            this.type = type;
            this.normal = normal;
            this.momentum = momentum;
            this.mass = mass;
        }

        /// <summary>
        /// Solid event: only a normal is set, so momentum stays Vector3.Zero.
        /// </summary>
        public CollisionEvent(Vector3 normal)
        {
            this.type = CollisionEventType.Solid;
            this.normal = normal;
        }

        /// <summary>
        /// MovingSolid event: a normal plus the momentum of the body that was hit.
        /// </summary>
        public CollisionEvent(Vector3 normal, Vector3 momentum)
        {
            this.type = CollisionEventType.MovingSolid;
            this.normal = normal;
            this.momentum = momentum;
        }

        /// <summary>
        /// Elastic event: same fields as the four-argument constructor, with the type fixed to
        /// Elastic.
        /// </summary>
        public CollisionEvent(Vector3 normal, Vector3 momentum, float mass)
        {
            this.type = CollisionEventType.Elastic;
            this.normal = normal;
            this.momentum = momentum;
            this.mass = mass;
        }
    }
}

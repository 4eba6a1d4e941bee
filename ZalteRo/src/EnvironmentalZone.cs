using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Environmental zones represent volumes of space in a scene that will
    /// exert influence on a physically modelled object.
    /// </summary>
    public class EnvironmentalZone
    {
        /// <summary>
        /// The type decides which of normal, radius or size IsInside reads; the other fields are
        /// ignored.
        /// </summary>
        public EnvironmentalZoneType type;
        public Vector3 normal;
        public Vector3 center;
        public Vector3 size;

        // The Flow Map
        // This is a texture that is projected top-down onto the zone. It is a vector field and
        // adds a directional force to the zone.
        private Color[] flowMapData;
        private Vector2 flowMapTextureSize;
        private Vector2 flowMapWorldSize;
        private Vector3 acceleration;
        private float friction;
        private float flowMapValueScale = 100f;

        public bool propulsionDisabled;

        public float radius = 100.0f;

        // Dynamic Particle Descriptors
        // These pointers hold constructs for actions to be taken when a physics object interacts with
        // the zone. They can be pointed at reference particle descriptors or custom-defined for different
        // effects.
        public float particleInsideSpawnRate = 0.1f;
        public DynamicParticleDescriptor particlesOnEntry;
        public DynamicParticleDescriptor particlesOnExit;
        public DynamicParticleDescriptor particlesInside;

        // Space-defining constructors
        public EnvironmentalZone(Vector3 center, Vector3 normal)
        {
            this.type = EnvironmentalZoneType.Plane;
            this.center = center;
            this.normal = normal;
        }

        public EnvironmentalZone(Vector3 center, float radius)
        {
            this.type = EnvironmentalZoneType.Sphere;
            this.center = center;
            this.radius = radius;
        }

        public EnvironmentalZone(Vector3 center, float sizeX, float sizeY, float sizeZ)
        {
            this.type = EnvironmentalZoneType.Box;
            this.center = center;
            this.size = new Vector3(sizeX, sizeY, sizeZ);
        }

        // A simple inside/not inside calculator
        public bool IsInside(Vector3 point)
        {
            switch (this.type)
            {
                case EnvironmentalZoneType.Plane:
                    // A plane zone is the half-space on the side the normal points to. Points on
                    // the plane count as inside.
                    if (Vector3.Dot(normal, point - center) >= 0f)
                        return true;
                    break;
                case EnvironmentalZoneType.Box:
                    // Size holds half-extents, so a box of size 10 covers center ±10 on each axis,
                    // 20 wide; the faces count as inside.
                    if (center.X - point.X >= -size.X && center.X - point.X <= size.X &&
                        center.Y - point.Y >= -size.Y && center.Y - point.Y <= size.Y &&
                        center.Z - point.Z >= -size.Z && center.Z - point.Z <= size.Z)
                        return true;
                    break;
                case EnvironmentalZoneType.Sphere:
                    // Distances are compared squared to avoid a square root.
                    if (Vector3.DistanceSquared(point, center) <= radius * radius)
                        return true;
                    break;
            }

            return false;
        }

        /// <summary>
        /// Set the flow map for this zone. The flow map is a texture whose colors represent XYZ values of BLUE=N,RED=S,GREEN=E.
        /// Use a color value of 0.5,0.5,0.5 to represent neutral. It is scaled by a world-space value to be applied to acceleration values.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="worldSize"></param>
        /// <param name="valueScale"></param>
        public void SetFlowMap(Texture2D map, Vector2 worldSize, float valueScale)
        {
            // A null map leaves any previous flow map in place.
            if (map == null)
                return;

            flowMapData = new Color[map.Width * map.Height];
            flowMapTextureSize = new Vector2(map.Width, map.Height);
            // The pixels are copied into memory once so lookups do not touch the GPU texture.
            map.GetData<Color>(flowMapData);

            flowMapWorldSize = worldSize;
            flowMapValueScale = valueScale;
        }

        public void SetAcceleration(Vector3 acceleration)
        {
            this.acceleration = acceleration;
        }

        public void SetFriction(float friction)
        {
            this.friction = friction;
        }

        /// <summary>
        /// Find the value of the flow map at a particular pixel on the map.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Vector3 GetFlowValue(Vector3 pos)
        {
            if (flowMapData == null)
                return new Vector3(0f, 0f, 0f);

            // World X in [-w/2, w/2] maps left to right across the texture, and world Y is flipped
            // so +Y is the top row. Example: a 100x100 world on a 64x64 map puts pos (0,0) at
            // column 32, row 32. Each axis term is cast to int before the row is multiplied.
            int column = (int)((flowMapTextureSize.X) * ((pos.X + flowMapWorldSize.X * 0.5f) / flowMapWorldSize.X));
            int index = column +
                        (int)((flowMapTextureSize.Y) * ((flowMapWorldSize.Y - (pos.Y + flowMapWorldSize.Y * 0.5f)) / flowMapWorldSize.Y)) * (int)flowMapTextureSize.X;

            // The column is checked on its own, so a point beyond the left or right edge does not
            // wrap into the neighbouring row.
            if (column >= 0 && column < flowMapTextureSize.X && index >= 0 && index < flowMapData.Length)
            {
                Color color = flowMapData[index];
                // A color channel from 0 to 1 becomes -1 to 1, so mid-grey 0.5 means no flow.
                return 2f*(color.ToVector3() - new Vector3(0.5f, 0.5f, 0.5f));
            }
            else
                return new Vector3(0f, 0f, 1f);
        }

        /// <summary>
        /// Find the effective acceleration value at a particular point.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public Vector3 GetAccelerationAtPoint(Vector3 point)
        {
            Vector3 fV = GetFlowValue(point);
            // Blue (Z) damps the flow: Z = 1 gives nothing and Z = -1 doubles it. Example: flow
            // (0.5, 0, 0) with scale 100 gives X = 50. Z is then dropped so the flow stays
            // horizontal.
            fV *= (1f-fV.Z) * flowMapValueScale;
            fV.Z = 0;
            return acceleration + fV;
        }

        public float GetFriction()
        {
            return friction;
        }
    }

    /// <summary>
    /// A list class containing EnvironmentalZones
    /// </summary>
    public class EnvironmentalZoneList : ICollection<EnvironmentalZone>
    {
        /// <summary>
        /// Zones are kept in insertion order; duplicates are allowed.
        /// </summary>
        ArrayList zoneArray = new ArrayList();

        public void Add(EnvironmentalZone zone)
        {
            zoneArray.Add(zone);
        }

        public void Insert(int index, EnvironmentalZone zone)
        {
            zoneArray.Insert(index, zone);
        }

        public void Clear()
        {
            zoneArray.Clear();
        }

        public bool Contains(EnvironmentalZone zone)
        {
            return zoneArray.Contains(zone);
        }

        public void CopyTo(EnvironmentalZone[] array, int arrayIndex)
        {
            zoneArray.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                return zoneArray.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return zoneArray.IsReadOnly;
            }
        }

        public bool Remove(EnvironmentalZone zone)
        {
            if (!zoneArray.Contains(zone))
                return false;

            zoneArray.Remove(zone);

            return true;
        }

        public IEnumerator<EnvironmentalZone> GetEnumerator()
        {
            foreach (EnvironmentalZone ez in zoneArray)
                yield return ez;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return zoneArray.GetEnumerator();
        }

        /// <summary>
        /// Retrieve the EnvironmentalZonePointer at a particular index. Returns null if the list is empty.
        /// </summary>
        public EnvironmentalZone this[int index]
        {
            get
            {
                // An empty list gives null for any index, but a non-empty list throws on an index
                // out of range.
                if (zoneArray.Count == 0) return (null);
                return (EnvironmentalZone)zoneArray[index];
            }
        }

        // Additional methods to provide '+' and '-' operator functionality.
        public static EnvironmentalZoneList operator +(EnvironmentalZoneList list, EnvironmentalZone zone)
        {
            // These operators change the list passed in and return that same instance; they make
            // no copy.
            list.Add(zone);
            return list;
        }

        public static EnvironmentalZoneList operator -(EnvironmentalZoneList list, EnvironmentalZone zone)
        {
            list.Remove(zone);
            return list;
        }

        /// <summary>
        /// Locate the zone in the list (if any) that a point resides in.
        /// </summary>
        /// <param name="point"></param>
        /// <returns>An EnvironmentalZone or null, if the point resides in no zone.</returns>
        public EnvironmentalZone Locate(Vector3 point)
        {
            // The first zone in list order that contains the point wins, so overlapping zones
            // depend on insertion order.
            foreach (EnvironmentalZone ez in zoneArray)
                if (ez.IsInside(point)) return ez;
            return (null);
        }

    }


}

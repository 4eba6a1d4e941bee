/*
 * A mutable three-float vector class used for positions, normals and texture coordinates. Set,
 * scale, add and normalize change the instance in place, while the operators and cross return new
 * instances. Because it is a class, every holder of the same reference sees in-place changes. The
 * * operator between two vectors is the cross product, not a component product.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
	public class vector
	{
		public float x,y,z;
		public vector() {
            x=y=z=0;    
        }
		public vector(float xt,float yt,float zt) {
			x=xt;
			y=yt;
			z=zt;
		}
        public vector(vector v)
        {
            x = v.x;
            y = v.y;
            z = v.z;
        }
        public void Read(BinaryReader br)
        {
            x = br.ReadSingle();
            y = br.ReadSingle();
            z = br.ReadSingle();
        }

		public void Set(float xt,float yt,float zt) {
			x=xt;
			y=yt;
			z=zt;
		}
		public vector cross(vector v) {
            vector r = new vector();
			// Standard cross product: (1,0,0) cross (0,1,0) gives (0,0,1).
			r.x=y*v.z-z*v.y;
			r.y=z*v.x-x*v.z;
			r.z=x*v.y-y*v.x;
            return r;
		}
		public float magnitude() {
			return (float)Math.Sqrt(x*x+y*y+z*z);
		}
		/// <summary>
		/// Squared length, avoiding the square root; project divides by it.
		/// </summary>
		public float magnitude2() {
            return x * x + y * y + z * z;
		}
		public void normalize() {
            float mag = magnitude();
            // A zero-length vector stays zero instead of dividing by 0 and producing NaN.
            if (mag == 0) {
                x = y = z = 0;
            } else {
                x /= mag;
                y /= mag;
                z /= mag;
            }
		}
		public void scale(float sc) {
			x*=sc;
			y*=sc;
			z*=sc;
		}
		public void add(vector v) {
			x+=v.x;
			y+=v.y;
			z+=v.z;
		}
		public float dot(vector v) {
			return (x*v.x+y*v.y+z*v.z);
		}
		public float dot3(float xt,float yt,float zt) {
			return (x*xt+y*yt+z*zt);
		}

        /// <summary>
        /// Projects this vector onto v1, leaving v1 unchanged; a zero-length v1 gives the zero
        /// vector, as normalize does.
        /// </summary>
        public vector project(vector v1)
        {
            vector v = new vector(v1);
            if (v1.magnitude2() == 0)
                return new vector();
            v.scale(dot(v1) / v1.magnitude2());
            return v;
        }
        public static vector operator +(vector v, vector v1)
        {
            vector v2 = new vector();
            v2.x = v.x + v1.x;
            v2.y = v.y + v1.y;
            v2.z = v.z + v1.z;
            return v2;
        }
        public static vector operator -(vector v, vector v1)
        {
            vector v2 = new vector();
            v2.x = v.x - v1.x;
            v2.y = v.y - v1.y;
            v2.z = v.z - v1.z;
            return v2;
        }
        /// <summary>
        /// Scales a copy, so v is left unchanged.
        /// </summary>
        public static vector operator *(vector v, float s)
        {
            vector v2 = new vector(v);
            v2.scale(s);
            return v2;
        }
        /// <summary>
        /// Cross product, so order matters: a * b equals -(b * a).
        /// </summary>
        public static vector operator *(vector v, vector v1)
        {
            vector v2 = new vector(v);
            return v2.cross(v1)   ;
        }
    }
}

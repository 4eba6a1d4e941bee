#region Using Statements
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion
namespace ZalteRo
{
	/// <summary>
	/// A bone-based animation format that can be loaded from
	/// an auxiliary skeletal animation file and applied via
	/// a shader with bone-specific animations. Unlike previous
	/// models, each animation consists of an array of key
	/// frames that have their transformation matrices explicitly
	/// stored.
	/// </summary>
	public class BoneAnimation
	{
		#region Constant Definitions
		/// <summary>
		/// Maximum number of bones per model that we can handle.
		/// </summary>
		static int maxBoneCount = 24;
		#endregion
		#region Definition of BoneFrame
		/// <summary>
		/// A series of bone matrices that can be associated with given
		/// triangles on the surface of a model to provide skeletal animation.
		/// </summary>
		private class BoneFrame
		{
			/// <summary>
			/// Number of bones.
			/// </summary>
			int boneCount;
			
			/// <summary>
			/// Transformation matrices.
			/// </summary>
			public Matrix[] bones;

			/// <summary>
			/// Blank constructor.
			/// </summary>
			public BoneFrame()
			{
				boneCount = 0;
				bones = null;
			}

			/// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="br"></param>
			public BoneFrame(System.IO.BinaryReader br)
			{
				// A null reader leaves bones null and boneCount zero.
				Load(br);
			}

			/// <summary>
			/// Allocate space for a given number of bone matrices.
			/// </summary>
			/// <param name="num"></param>
			public void Create(int num)
			{
				this.boneCount = num;
				this.bones = new Matrix[boneCount];
			}

			/// <summary>
			/// Load a bone frame from an open file.
			/// </summary>
			/// <param name="br"></param>
			public void Load(System.IO.BinaryReader br)
			{
				if (br != null)
				{
					// The count read here decides the array size. Each bone then takes 16 floats
					// in row order, matching the Matrix constructor.
					boneCount = br.ReadInt32();
					Create(boneCount);

					for (int b = 0; b < boneCount; b++)
					{
						float[] f = new float[16];

						for (int i = 0; i < 16; i++)
							f[i] = br.ReadSingle();

						bones[b] = new Matrix(f[0], f[1], f[2], f[3],
										f[4], f[5], f[6], f[7],
										f[8], f[9], f[10], f[11],
										f[12], f[13], f[14], f[15]);
					}
				}
			}
		}
		#endregion
		#region Bone Animation Method Definitions
		/// <summary>
		/// Number of frames in the animation.
		/// </summary>
		int frameCount;

		/// <summary>
		/// Number of bones in the frame.
		/// </summary>
		int boneCount;

		/// <summary>
		/// This bind pose (frame -1).
		/// </summary>
		BoneFrame bindPose;

		/// <summary>
		/// Bone frames.
		/// </summary>
		BoneFrame[] frames;

		/// <summary>
		/// Playback rate of the animation, in frames per second.
		/// </summary>
		public float fps = 30;

		/// <summary>
		/// Constructor.
		/// </summary>
		public BoneAnimation()
		{
			frameCount = 0;
			boneCount = 0;
			bindPose = null;
			frames = null;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="filename"></param>
		public BoneAnimation(string filename)
		{
			// A missing file leaves every field at its default: frames and bindPose stay null, and
			// the counts stay zero.
			Load(filename);
		}

		/// <summary>
		/// Load the skeletal animation from a file.
		/// </summary>
		/// <param name="filename"></param>
		public void Load(string filename)
		{
			// See if we can load the file or not.
			if (!System.IO.File.Exists(filename))
				return;

			System.IO.FileStream fin = System.IO.File.OpenRead(filename);

			System.IO.BinaryReader br = new System.IO.BinaryReader(fin);
			// File layout: frame count and bone count as Int32, then the bind pose, then
			// frameCount frames, each holding its own bone count and matrices.
			frameCount = br.ReadInt32();
			boneCount = br.ReadInt32();

			// The bind pose must be read before the frames, because the reader moves through the
			// file in that order.
			bindPose = new BoneFrame(br);

			frames = new BoneFrame[frameCount];

			for (int f = 0; f < frameCount; f++)
				frames[f] = new BoneFrame(br);

			// No try/finally surrounds these reads, so an exception leaves the file open.
			br.Close();
			fin.Close();
		}

		/// <summary>
		/// Retrieve the bone transformation from a given frame.
		/// </summary>
		/// <param name="f">Frame index, or -1 for the bind pose.</param>
		/// <param name="b">Bone index.</param>
		public Matrix GetBone(int f, int b)
		{
			// Without loaded data, identity is returned for any bone, so an unloaded animation
			// leaves the mesh undeformed.
			if (bindPose == null || frames == null)
				return Matrix.Identity;
			
			// Indices wrap with modulo. For example, with 10 frames, f = 10 gives frame 0, so f +
			// 1 at the last frame blends back to the first. A negative f other than -1 gives a
			// negative index.
			Matrix ret;				
							
			// Compute the bind pose to be the base case.

			if (f == -1)
				ret = bindPose.bones[b % boneCount];
			else
				ret = frames[f % frameCount].bones[b % boneCount];

			return ret;
		}

		/// <summary>
		/// Retrieve the bone transformation from a given frame, but
		/// between two frames smoothly with an interpolation amount.
		/// </summary>
		/// <param name="f">Frame index.</param>
		/// <param name="b">Bone index.</param>
		/// <param name="amount">Interpolation amount.</param>
		public Matrix GetBoneSmooth(int f, int b, float amount)
		{
			Matrix cur = GetBone(f, b);
			// Matrices are blended component by component rather than by rotation, so blends
			// between frames that differ strongly can shear or shrink.
			Matrix next = GetBone(f + 1, b);

			return Matrix.Lerp(cur, next, amount);
		}

		/// <summary>
		/// Adds a way to get a bind pose directly.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public Matrix[] GetBindPose(float time)
		{
			if (bindPose == null)
				return null;
			else
				return bindPose.bones;
		}

		/// <summary>
		/// Compute the interpolated key frame based on a task-level time.
		/// This allows us to find bone transformations at any time T, not just
		/// integer values, and takes the frame rate of the animation into
		/// account. 
		/// </summary>
		/// <param name="time"> Time, in seconds.</param>
		/// <returns></returns>
		public Matrix[] GetPose(float time)
		{
			time = WrapTime(time);

			// At 30 fps, time 1.25 gives 37.5 frames, so amount is 0.5 and, with 10 frames, f is
			// 7. A frameCount of zero would divide by zero here.
			float amount = (time * fps) % 1.0f;
			int f = ((int)(time * fps)) % frameCount;

			// The array is always maxBoneCount long; entries past boneCount stay zero matrices. A
			// boneCount above 24 overruns it.
			Matrix[] ret = new Matrix[BoneAnimation.maxBoneCount];

			for (int b = 0; b < boneCount; b++)
			{
				ret[b] = Matrix.Lerp(GetBone(f, b), GetBone(f + 1, b), amount);
			}

			return ret;
		}

		/// <summary>
		/// Negative time is wrapped into one cycle. For example, with 10 frames at 30 fps,
		/// maxtime is 1/3 s and -0.1 becomes about 0.233. An exact multiple gives maxtime
		/// itself, which then wraps to frame 0.
		/// </summary>
		private float WrapTime(float time)
		{
			if (time < 0)
			{
				float maxtime = frameCount * 1.0f / fps;
				time = maxtime - (-time % maxtime);
			}
			return time;
		}

		/// <summary>
		/// Apply the bone transformation to a shader, where we've defined one
		/// bind pose vertex attribute and an array of bone transformation 
		/// matrices in the "BoneMatrix" parameter.
		/// </summary>
		/// <param name="effect"></param>
		/// <param name="time"></param>
		public void ApplytoShader(Effect effect, float time)
		{
			time = WrapTime(time);

			float amount = (time * fps) % 1.0f;
			int f = ((int)(time * fps)) % frameCount;

			// Create an empty set of bone matrices; then fill them
			// with the active ones.
			Matrix[] data = new Matrix[BoneAnimation.maxBoneCount];

			for (int b = 0; b < boneCount; b++)
			{
				data[b] = Matrix.Lerp(GetBone(f, b), GetBone(f + 1, b), amount);
			}

			// The shader's "BoneMatrix" array must hold at least maxBoneCount matrices.
			// CommitChanges is needed because this may be called while a pass is active.
			effect.Parameters["BoneMatrix"].SetValue(data);
			effect.CommitChanges();
		}

		/// <summary>
		/// Retrieve an AnimatedTriangle's velocity. 
		/// </summary>
		/// <param name="triangle">AnimatedTriangle to retrieve velocity from</param>
		/// <param name="time">Current Time</param>
		/// <returns>A triangle that represents the AnimatedTriangle's velocity.</returns>
		public Triangle GetTriangleVelocity(AnimatedTriangle triangle, float time)
		{
			time = WrapTime(time);
			int frame = ((int)(time * fps)) % frameCount;

			// Create an empty set of bone matrices; then fill them
			// with the active ones.
			Matrix[] d1 = new Matrix[BoneAnimation.maxBoneCount];
			Matrix[] d2 = new Matrix[BoneAnimation.maxBoneCount];

			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					// Only bones referenced by the triangle are filled; every other slot stays a
					// zero matrix.
					d1[triangle.bones[i, j]] = GetBone(frame, triangle.bones[i, j]);
					d2[triangle.bones[i, j]] = GetBone(frame + 1, triangle.bones[i, j]);
				}
			}

			Triangle current = triangle.Transform(Matrix.Identity, d1);
			Triangle next = triangle.Transform(Matrix.Identity, d2);

			Triangle velocity = new Triangle();

			for (int i = 0; i < 3; i++)
			{
				// The change over one frame times fps gives units per second. For example, a 0.1
				// move at 30 fps gives 3.
				velocity.p[i] = (next.p[i] - current.p[i]) * fps;
			}

			velocity.CalcCN();
			return velocity;
		}

		/// <summary>
		/// Clears the boneMatrix array to be identity.
		/// </summary>
		/// <param name="effect"></param>
		public static void ClearBoneMatrix(Effect effect)
		{
			// Create an empty set of bone matrices to 'clear' out the preavious ones.
			Matrix[] data = new Matrix[BoneAnimation.maxBoneCount];

			// Every slot, not just the used bones, is set to identity so that no previous model's
			// pose is left over.
			for (int b = 0; b < BoneAnimation.maxBoneCount; b++)
				data[b] = Matrix.Identity;

			effect.Parameters["BoneMatrix"].SetValue(data);
		}
		#endregion
	}
}

/*
 * Reads an ASCII FBX file into an ArticulatedModel holding triangles, bones and one animation, and
 * throws if the header's FBXVersion is not 6100. Parse reads the file twice. The first pass
 * collects skin clusters from Objects and the Connections graph, then resolves bone names, mesh
 * names and parents from it. The second pass reads the header, meshes, limb nodes and Takes, and
 * relies on the first pass's bones for skin weights and start transforms. Every section reader
 * shares one StreamReader and counts brace depth, returning once the depth falls below zero, just
 * after the closing brace of the block it was entered in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.Linq;

namespace ZalteRo
{
	/// <summary>
	/// Every method is static and each Parse call builds its own collections, so nothing carries
	/// over between calls.
	/// </summary>
	public class FBXParser
	{
		/// <summary>
		/// Values read from one Properties60 block. The defaults are zero translation and rotation
		/// and unit scale, so a block without Lcl entries gives an identity LclTransformation.
		/// </summary>
		private class FBXProperties
		{
			public Matrix LclTransformation
			{
				get
				{
					Matrix T = Matrix.CreateTranslation(LclTranslation);
					Matrix R = Matrix.CreateRotationX(MathHelper.ToRadians(LclRotation.X)) * Matrix.CreateRotationY(MathHelper.ToRadians(LclRotation.Y)) * Matrix.CreateRotationZ(MathHelper.ToRadians(LclRotation.Z));
					Matrix S = Matrix.CreateScale(LclScale);

					// XNA uses row vectors, so S * R * T applies scale first, then rotation, then
					// translation, as the bones do. Rotation applies X, then Y, then Z, in degrees.
					return S * R * T;
				}
			}

			public Vector3 Color = Vector3.Zero;
			public Vector3 LclTranslation = Vector3.Zero;
			public Vector3 LclRotation = Vector3.Zero;
			public Vector3 LclScale = Vector3.One;
		}
		/// <summary>
		/// Triangles already moved by the mesh's local transform and the reorientation matrix.
		/// </summary>
		private class FBXMesh
		{
			public FBXProperties properties;

			/// <summary>
			/// Parse appends every mesh's array to the model's single triangle list.
			/// </summary>
			public Triangle[] tiangles;
		}

		/// <summary>
		/// Built from one Deformer of type Cluster and stored under the cluster's id. boneName and
		/// meshName are filled from the connections after the first pass. The Initial values are
		/// filled by ParseLimb in the second pass.
		/// </summary>
		private class FBXBone
		{
			/// <summary>
			/// Parallel to weigths: entry j gives a control-point index and its weight. Negative
			/// values are mapped as in ParseMesh.
			/// </summary>
			public int[] index;
			public float[] weigths;
			public string boneName = string.Empty;
			public string meshName = string.Empty;
			public string parentBone = string.Empty;
			/// <summary>
			/// Starts as the 16 TransformLink values when exactly 16 were read, otherwise identity,
			/// and is then multiplied by the reorientation matrix.
			/// </summary>
			public Matrix bindPose = Matrix.Identity;

			public Vector3 InitialTranslations = Vector3.Zero;
			public Vector3 InitialRotation = Vector3.Zero;
			/// <summary>
			/// Stays zero unless a LimbNode with the same name has properties, so a start pose
			/// built from the defaults has zero scale.
			/// </summary>
			public Vector3 InitialScale = Vector3.Zero;
		}

		/// <summary>
		/// Up to four bone influences for one vertex. A slot counts as free while both its bone and
		/// its weight are zero.
		/// </summary>
		private class BoneWeightPair
		{
			public int[] b = new int[4];
			public float[] w = new float[4];
		}

		/// <summary>
		/// One entry per Connect line, kept in two parallel lists. Duplicates are kept, and every
		/// lookup is a linear scan.
		/// </summary>
		private class FBXConnections
		{
			public List<string> children = new List<string>();
			public List<string> parents = new List<string>();

			public void Add(string child, string parent)
			{
				children.Add(child);
				parents.Add(parent);
			}

			/// <summary>
			/// Returns every child whose parent equals the argument. When there is none, the list
			/// holds the argument itself, so callers can always index [0] but must compare against
			/// the argument to tell the cases apart.
			/// </summary>
			public List<string> GetChildren(string parent)
			{
				List<string> found = new List<string>();
				for (int i = 0; i < children.Count; i++)
				{
					if (parents[i] == parent)
					{
						found.Add(children[i]);
					}
				}
				if (found.Count == 0)
				{
					found.Add(parent);
				}
				return found;
			}

			/// <summary>
			/// Mirror of GetChildren. It returns every parent of the child, or the child itself
			/// when none is recorded.
			/// </summary>
			public List<string> GetParents(string child)
			{
				List<string> found = new List<string>();
				for (int i = 0; i < children.Count; i++)
				{
					if (children[i] == child)
					{
						found.Add(parents[i]);
					}
				}
				if (found.Count == 0)
				{
					found.Add(child);
				}
				return found;
			}
		}

		/// <summary>
		/// Keys from one Model block inside Takes. name is matched against bone names, keys are
		/// integer frame numbers, and values are per-axis offsets from the channel's Default.
		/// </summary>
		public class FBXAnimation
		{
			public string name;
			public int length = 0;
			public SortedList<int, Vector3> Translations = new SortedList<int, Vector3>();
			public SortedList<int, Vector3> Rotation = new SortedList<int, Vector3>();
			public SortedList<int, Vector3> Scale = new SortedList<int, Vector3>();
		}

		/// <summary>
		/// With no reference animation, this always yields a model whose only animation is "zero",
		/// holding absolute start poses.
		/// </summary>
		public static ArticulatedModel Parse(string filename, bool reorient)
		{
			return Parse(filename, reorient, null);
		}

		/// <summary>
		/// Returns the "default" animation, which exists only when the file has take data.
		/// Otherwise Parse adds just "zero", and this returns null.
		/// </summary>
		public static Animation ParseAnimation(string filename, bool reorient, Animation animationZero)
		{
			ArticulatedModel m = Parse(filename, reorient, animationZero);
			if (m.Animations.ContainsKey("default"))
				return m.Animations["default"];
			else
				return null;
		}

		private static ArticulatedModel Parse(string filename, bool reorient, Animation animationZero)
		{
			string version = string.Empty;
			Dictionary<string, FBXMesh> meshes = new Dictionary<string, FBXMesh>();
			Dictionary<string, FBXBone> bones = new Dictionary<string, FBXBone>();
			List<string> boneIndexList = new List<string>();
			List<FBXAnimation> animations = new List<FBXAnimation>();
			FBXConnections connections = new FBXConnections();

			// Rows are (1,0,0), (0,0,-1) and (0,1,0), so a row vector (x,y,z) becomes (x,z,-y).
			// For example, (0,0,1) maps to (0,1,0) and (0,1,0) maps to (0,0,-1).
			Matrix transform = Matrix.Identity;
			if (reorient)
			{
				transform = new Matrix(1, 0, 0, 0, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1);
			}

			StreamReader reader = null;
			string line = "";

			try
			{
				reader = new StreamReader(filename);
				do
				{
					line = reader.ReadLine();
					if (line == null) break;
					line = line.Trim();

					// Lines starting with a semicolon are skipped as comment lines.
					if (!line.StartsWith(";"))
					{
						// OBJECTS BONE PASS
						if (line.StartsWith("Objects:"))
						{
							// Consumes the whole Objects block through its closing brace, so the
							// outer loop resumes after it.
							ParseObjectsBonePass(reader, bones, transform);
						}
						if (line.StartsWith("Connections:"))
						{
							// Without a Connections block the empty default remains, and every
							// lookup falls back to returning its own argument.
							connections = ParseConnections(reader);
						}
					}

				} while (!reader.EndOfStream);
			}
			finally
			{
				if (reader != null) reader.Close();
			}

			foreach (string boneUID in bones.Keys)
			{
				FBXBone bone = bones[boneUID];
				// The connection whose second argument is the cluster's id names the bone. If
				// there is none, GetChildren returns the id itself, so the bone name becomes the id.
				bone.boneName = connections.GetChildren(boneUID)[0];
				// Several clusters can resolve to the same bone name, and the list keeps each name
				// once.
				if (!boneIndexList.Contains(bone.boneName))
				{
					boneIndexList.Add(bone.boneName);
				}
				// Goes two steps up the connection graph, to the cluster's parent and then to that
				// parent's parent. Missing links fall back to the id, so meshName may end up as
				// the cluster id.
				bone.meshName = connections.GetParents(connections.GetParents(boneUID)[0])[0];
			}
			// After sorting, a bone's index is its position in this list. GetBoneIndexWeight
			// writes these indexes into vertices and the animation uses them as channel indexes,
			// so the sort must happen before the second pass.
			boneIndexList.Sort();
			// A bone becomes the parent of every cluster whose name is one of its children. The
			// fallback that returns the name itself is filtered out by the comparison below.
			foreach (FBXBone bone in bones.Values)
			{
				string boneName = bone.boneName;

				List<string> boneChildren = connections.GetChildren(boneName);
				foreach (string s in boneChildren)
				{
					if (s != boneName && s != string.Empty)
					{
						foreach (FBXBone childBone in bones.Values)
						{
							if (childBone.boneName == s)
							{
								childBone.parentBone = boneName;
							}
						}
					}
				}
			}

			// The second pass rereads the file from the start, now with named bones and the sorted
			// index list available.
			reader = new StreamReader(filename);
			line = "";
			try
			{
				do
				{
					line = reader.ReadLine();
					if (line == null) break;
					line = line.Trim();

					if (!line.StartsWith(";"))
					{
						// HEADER
						if (line.StartsWith("FBXHeaderExtension:"))
						{
							// Throws for any version other than 6100, which aborts the whole
							// parse.
							ParseHeader(reader, ref version);
						}

						// OBJECTS
						if (line.StartsWith("Objects:"))
						{
							ParseObjects(reader, meshes, bones, boneIndexList, transform);
						}

						// TAKE, ANIMATION
						if (line.StartsWith("Takes:"))
						{
							// A later Takes block would replace the list from an earlier one.
							animations = ParseAnimation(reader);
						}
					}
				} while (!reader.EndOfStream);
			}
			finally
			{
				reader.Close();
			}

			List<Triangle> triangles = new List<Triangle>();
			foreach (FBXMesh mesh in meshes.Values)
			{
				triangles.AddRange(mesh.tiangles);
			}

			// Every name in boneIndexList came from some FBXBone, so each lookup succeeds and
			// Bones[j] matches index j. When several clusters share a name, the first one
			// enumerated supplies the bind pose.
			List<ArticulatedBone> Bones = new List<ArticulatedBone>();
			for (int j = 0; j < boneIndexList.Count; j++)
			{
				string boneName = boneIndexList[j];

				FBXBone tempBone = null;
				foreach (FBXBone b in bones.Values)
				{
					if (b.boneName == boneName)
					{
						tempBone = b;
						break;
					}
				}
				if (tempBone != null)
				{
					ArticulatedBone bone = new ArticulatedBone(tempBone.boneName, tempBone.bindPose);
					Bones.Add(bone);
				}
			}
			// A bone whose parent name is empty or names no bone gets a null Parent and acts as a
			// root.
			foreach (ArticulatedBone ab in Bones)
			{
				string parent = string.Empty;
				foreach (FBXBone bone in bones.Values)
				{
					if (bone.boneName == ab.Name)
					{
						parent = bone.parentBone;
						break;
					}
				}
				ArticulatedBone parentAB = null;
				foreach (ArticulatedBone b in Bones)
				{
					if (b.Name == parent)
					{
						parentAB = b;
						break;
					}
				}
				ab.Parent = parentAB;
			}

			ArticulatedModel model = new ArticulatedModel(triangles, Bones);

			// ANIMATION
			Animation animation = null;
			// Keyframes are built only when the file has takes and a reference animation was
			// given. The overall length comes from the first take entry.
			if (animations.Count > 0 && animationZero != null)
			{
				animation = new Animation(boneIndexList.Count, animations[0].length);
				for (int i = 0; i < animations.Count; i++)
				{
					
					// Each channel's frame array is sized by that entry's own length, which is the
					// ReferenceTime frame count in force when its Model line was read.
					Microsoft.Xna.Framework.Matrix[] KeyFrames = new Microsoft.Xna.Framework.Matrix[ animations[i].length];		

					Matrix KeyFrameTranslation = Matrix.Identity;
					Matrix KeyFrameRotation = Matrix.Identity;
					Matrix KeyFrameScale = Matrix.Identity;

					for (int frame = 0; frame < animations[i].length; frame++)
					{
						Vector3 translations = GetInterpolatedValue(frame, animations[i].Translations);
						Vector3 rotation = GetInterpolatedValue(frame, animations[i].Rotation);
						Vector3 scale2 = GetInterpolatedValue(frame, animations[i].Scale);

						KeyFrameTranslation = Matrix.CreateTranslation(translations.X, translations.Y, translations.Z);
						KeyFrameRotation = Matrix.CreateRotationX(MathHelper.ToRadians(rotation.X)) * Matrix.CreateRotationY(MathHelper.ToRadians(rotation.Y)) * Matrix.CreateRotationZ(MathHelper.ToRadians(rotation.Z));
						// Identity plus CreateScale puts 1+s on the diagonal and 2 in M44, and M44
						// is then reset to 1. Keys are stored minus their Default, so s is an
						// offset. For example, Default 1 with key 1.5 gives 0.5 and a diagonal of
						// 1.5. With no scale keys, s is zero and the scale stays 1.
						KeyFrameScale = Matrix.Identity + Matrix.CreateScale(scale2.X, scale2.Y, scale2.Z);
						KeyFrameScale.M44 = 1;


						// Scale, then rotation, then translation, the same order as
						// LclTransformation.
						KeyFrames[frame] = Matrix.Identity * KeyFrameScale * KeyFrameRotation * KeyFrameTranslation;
					}

					// The channel index is the bone's position in the sorted list. Take entries
					// whose name matches no bone are skipped.
					int index = boneIndexList.IndexOf(animations[i].name);
					if (index >= 0)
					{
						FBXBone tempBone = null;
						string tb = boneIndexList[index];
						foreach (FBXBone bone in bones.Values)
						{
							if (bone.boneName == tb)
							{
								tempBone = bone;
								break;
							}
						}
						// The limb's Lcl values form an absolute pose, which is then multiplied by
						// the inverse of animationZero's start pose at the same index. This stores
						// the pose relative to the reference, so animationZero needs a channel at
						// every index.
						Matrix startPose = Matrix.Identity;
						startPose *= Matrix.CreateScale(tempBone.InitialScale.X, tempBone.InitialScale.Y, tempBone.InitialScale.Z);
						startPose *= Matrix.CreateRotationX(MathHelper.ToRadians(tempBone.InitialRotation.X)) * Matrix.CreateRotationY(MathHelper.ToRadians(tempBone.InitialRotation.Y)) * Matrix.CreateRotationZ(MathHelper.ToRadians(tempBone.InitialRotation.Z));
						startPose *= Matrix.CreateTranslation(tempBone.InitialTranslations.X, tempBone.InitialTranslations.Y, tempBone.InitialTranslations.Z);
						startPose = startPose * Matrix.Invert(animationZero.Channels[index].StartPose);

						animation.AddChannel(animations[i].name, index, startPose, KeyFrames);
					}
				}

				// Bones without take data still get a channel, with identity frames for the whole
				// animation length and the same relative start pose.
				for (int i = 0; i < boneIndexList.Count; i++)
				{
					if (animation.Channels[i] == null)
					{
						Matrix[] KeyFrames = new Matrix[animation.Length];
						for (int j = 0; j < animation.Length; j++)
						{
							KeyFrames[j] = Matrix.Identity;
						}

						FBXBone tempBone = null;
						string tb = boneIndexList[i];
						foreach (FBXBone bone in bones.Values)
						{
							if (bone.boneName == tb)
							{
								tempBone = bone;
								break;
							}
						}
						Matrix startPose = Matrix.Identity;
						startPose *= Matrix.CreateScale(tempBone.InitialScale.X, tempBone.InitialScale.Y, tempBone.InitialScale.Z);
						startPose *= Matrix.CreateRotationX(MathHelper.ToRadians(tempBone.InitialRotation.X)) * Matrix.CreateRotationY(MathHelper.ToRadians(tempBone.InitialRotation.Y)) * Matrix.CreateRotationZ(MathHelper.ToRadians(tempBone.InitialRotation.Z));
						startPose *= Matrix.CreateTranslation(tempBone.InitialTranslations.X, tempBone.InitialTranslations.Y, tempBone.InitialTranslations.Z);
						startPose = startPose * Matrix.Invert(animationZero.Channels[i].StartPose);

						animation.AddChannel(tb, i, startPose, KeyFrames);
					}
				}

				model.AddAnimation("default", animation);
			}
			else
			{
				// Without take data or a reference, start poses stay absolute and key frames are
				// null, unlike the default branch, which divides by animationZero's poses.
				animation = new Animation(boneIndexList.Count, 0);
				for (int i = 0; i < boneIndexList.Count; i++)
				{
					FBXBone tempBone = null;
					string tb = boneIndexList[i];
					foreach (FBXBone bone in bones.Values)
					{
						if (bone.boneName == tb)
						{
							tempBone = bone;
							break;
						}
					}

					Matrix startPose = Matrix.Identity;
					startPose *= Matrix.CreateScale(tempBone.InitialScale.X, tempBone.InitialScale.Y, tempBone.InitialScale.Z);
					startPose *= Matrix.CreateRotationX(MathHelper.ToRadians(tempBone.InitialRotation.X)) * Matrix.CreateRotationY(MathHelper.ToRadians(tempBone.InitialRotation.Y)) * Matrix.CreateRotationZ(MathHelper.ToRadians(tempBone.InitialRotation.Z));
					startPose *= Matrix.CreateTranslation(tempBone.InitialTranslations.X, tempBone.InitialTranslations.Y, tempBone.InitialTranslations.Z);
					animation.AddChannel(tb, i, startPose, null);
				}
				model.AddAnimation("zero", animation);
			}

			return model;
		}

		// --------------------------------------------------------------------

		private static void ParseHeader(StreamReader reader, ref string version)
		{
			string line = "";
			// Brace depth relative to the header block. The FBXVersion line is not counted, and
			// the method returns after the header's closing brace.
			int c = 0;
			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				if (line.StartsWith("FBXVersion"))
				{
					version = GetSingleValue(line);
					if (version != "6100")
					{
						throw new Exception("FBX version not 6100");
					}
				}
				else
				{
					if (line.EndsWith("{")) c++;
					if (line.EndsWith("}")) c--;
				}
			} while (c >= 0 && !reader.EndOfStream);
		}

		// --------------------------------------------------------------------

		private static void ParseObjects(StreamReader reader, Dictionary<string, FBXMesh> meshes,
			Dictionary<string, FBXBone> bones, List<string> boneIndexList, Matrix transform)
		{
			string line = "";
			// Brace depth inside Objects. Mesh and LimbNode readers consume their own blocks,
			// including the closing brace, so their braces never reach this counter.
			int c = 0;

			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				//Model: 2937040528, "Model::Collisions", "Null" {
				if (line.StartsWith("Model:") || line.StartsWith("Pose:"))
				{
					// Everything after the first comma, with quotes and the brace removed, is the
					// type. For Model: "Model::Box", "Mesh" { the type is Mesh, and the name, cut
					// between "::" and the next quote, is Box.
					string type = line.Substring(line.IndexOf(",") + 1).Replace("\"", "").Replace("{", "").Trim();
					string name = line.Substring(line.IndexOf("::") + 2);
					name = name.Substring(0, name.IndexOf("\"")).Trim();

					switch (type)
					{
						case "Mesh":
							FBXMesh mesh = ParseMesh(name, reader, bones, boneIndexList, transform);
							// Dictionary.Add throws if two meshes share a name.
							meshes.Add(name, mesh);
							break;

						case "LimbNode":
							ParseLimb(name, reader, bones, boneIndexList, transform);
							break;

						case "BindPose":
							// The opening brace on this header line was not counted, so the depth
							// is raised here. The block body is then skipped by brace counting,
							// and its closing brace brings the depth back.
							c++;
							break;

						default:
							c++;
							break;
					}
				}
				else
				{
					if (line.EndsWith("{")) c++;
					if (line.EndsWith("}")) c--;
				}
			} while (c >= 0 && !reader.EndOfStream);
		}
		/// <summary>
		/// Reads the arrays of one Mesh model, where act remembers which array a comma-led
		/// continuation line extends. It turns the arrays into vectors, applies the Properties60
		/// local transform and then the reorientation, and accumulates tangents and binormals when
		/// UVs exist. It then builds triangles from consecutive index triples with skin weights
		/// from the first-pass clusters. It expects a Properties60 block inside the mesh.
		/// </summary>
		private static FBXMesh ParseMesh(string name, StreamReader reader, Dictionary<string, FBXBone> bones,
			List<string> boneIndexList, Matrix transform)
		{
			string line = "";
			string act = "";
			int c = 0;

			List<float> vertices = new List<float>();
			List<int> index = new List<int>();
			List<float> normals = new List<float>();
			List<float> uv = new List<float>();

			FBXProperties FBXproperties = null;

			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				if (line.StartsWith("Properties60:"))
				{
					FBXproperties = ParseProperties(reader);
				}
				else
				{
					//Vertices
					if (line.StartsWith("Vertices:") || (act == "Vertices" && line.StartsWith(",")))
					{
						act = "Vertices";
						// Strips the label and a leading comma. For example, "Vertices: 1,2,3"
						// yields "1,2,3", and a continuation ",4,5,6" yields "4,5,6".
						string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
						string[] val = data.Split(",".ToCharArray());
						foreach (string s in val)
						{
							vertices.Add(float.Parse(s.Trim(), NumberFormatInfo.InvariantInfo));
						}
					}

					//PolygonVertexIndex
					if (line.StartsWith("PolygonVertexIndex:") || (act == "PolygonVertexIndex" && line.StartsWith(",")))
					{
						act = "PolygonVertexIndex";
						string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
						string[] val = data.Split(",".ToCharArray());
						foreach (string s in val)
						{
							// A negative value marks the last vertex of a polygon, stored as
							// -(i+1). For example, "-3" becomes 3 and then 2. Indexes are later
							// read in groups of three, so polygons are taken as triangles.
							int v = int.Parse(s.Replace("-", "").Trim());
							if (s.Contains("-")) v--;
							index.Add(v);
						}
					}

					//Normals
					if (line.StartsWith("Normals:") || (act == "Normals" && line.StartsWith(",")))
					{
						act = "Normals";
						string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
						string[] val = data.Split(",".ToCharArray());
						foreach (string s in val)
						{
							normals.Add(float.Parse(s.Trim(), NumberFormatInfo.InvariantInfo));
						}
					}

					//UV
					if (line.StartsWith("UV:") || (act == "UV" && line.StartsWith(",")))
					{
						act = "UV";
						string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
						string[] val = data.Split(",".ToCharArray());
						foreach (string s in val)
						{
							uv.Add(float.Parse(s.Trim(), NumberFormatInfo.InvariantInfo));
						}
					}

					// Properties60 consumes its own block, so braces are counted only in this
					// branch.
					if (line.EndsWith("{")) c++;
					if (line.EndsWith("}")) c--;
				}
			} while (c >= 0 && !reader.EndOfStream);

			List<Vector3> _vertices = new List<Vector3>();
			for (int i = 0; i < vertices.Count; i += 3)
			{
				_vertices.Add(new Vector3(vertices[i], vertices[i + 1], vertices[i + 2]));
			}

			List<Vector3> _normals = new List<Vector3>();
			List<Vector3> _tangent = new List<Vector3>();
			List<Vector3> _binormals = new List<Vector3>();
			for (int i = 0; i < normals.Count; i += 3)
			{
				_normals.Add(new Vector3(normals[i], normals[i + 1], normals[i + 2]));
				_tangent.Add(Vector3.Zero);
				_binormals.Add(Vector3.Zero);
			}

			List<Vector2> _tc = new List<Vector2>();
			for (int i = 0; i + 1 < uv.Count; i += 2)
			{
				// Pairs are taken only while both values exist, and V is negated.
				_tc.Add(new Vector2(uv[i], -uv[i + 1]));
			}

			// APPPLY TRANSFORMS
			for (int i = 0; i < _vertices.Count; i++)
			{
				// Row vectors are used, so the local transform applies first and the reorientation
				// second.
				_vertices[i] = Vector3.Transform(_vertices[i], FBXproperties.LclTransformation * transform);
			}
			for (int i = 0; i < _normals.Count; i++)
			{
				// TransformNormal drops translation. The results are not renormalized here.
				_normals[i] = Vector3.TransformNormal(_normals[i], FBXproperties.LclTransformation * transform);
			}

			// Tangents are computed only when UVs exist. UVs, normals, tangents and binormals are
			// looked up by vertex index modulo their count, which keeps the index in range when a
			// list is shorter than the vertex list.
			if (_tc.Count > 0)
			{
				for (int j = 0; j < index.Count / 3; j++)
				{
					int index0 = j * 3;
					int v1 = index[index0 + 0];
					int v2 = index[index0 + 1];
					int v3 = index[index0 + 2];

					Vector3 pEdge1 = _vertices[v2] - _vertices[v1];
					Vector3 pEdge2 = _vertices[v3] - _vertices[v1];
					Vector2 uvEdge1 = _tc[v2 % _tc.Count] - _tc[v1 % _tc.Count];
					Vector2 uvEdge2 = _tc[v3 % _tc.Count] - _tc[v1 % _tc.Count];

					Vector3 t = _tangent[v1 % _tangent.Count];
					Vector3 b = _binormals[v1 % _binormals.Count];
					// Each triangle adds the same contribution to all three of its corners. The
					// sums are normalized when triangles are built below.
					CalcTB(pEdge1, pEdge2, uvEdge1, uvEdge2, ref t, ref b);
					_tangent[v1 % _tangent.Count] = t;
					_binormals[v1 % _binormals.Count] = b;

					t = _tangent[v2 % _tangent.Count];
					b = _binormals[v2 % _binormals.Count];
					CalcTB(pEdge1, pEdge2, uvEdge1, uvEdge2, ref t, ref b);
					_tangent[v2 % _tangent.Count] = t;
					_binormals[v2 % _binormals.Count] = b;

					t = _tangent[v3 % _tangent.Count];
					b = _binormals[v3 % _binormals.Count];
					CalcTB(pEdge1, pEdge2, uvEdge1, uvEdge2, ref t, ref b);
					_tangent[v3 % _tangent.Count] = t;
					_binormals[v3 % _binormals.Count] = b;
				}
			}


			// One entry per vertex. When bones exist, entries stay null for vertices that no
			// cluster of this mesh touches.
			BoneWeightPair[] boneDatas = GetBoneIndexWeight(name, _vertices.Count, bones, boneIndexList);

			Triangle[] triangles = new Triangle[index.Count / 3];

			for (int i = 0; i < index.Count / 3; i++)
			{
				int index0 = i * 3;

				triangles[i] = new Triangle(_vertices[index[index0]], 
											_vertices[index[index0 + 1]], 
											_vertices[index[index0 + 2]]);
				
				triangles[i].pn[0] = _normals[index[index0] % _normals.Count];
				triangles[i].pn[1] = _normals[index[index0 + 1] % _normals.Count];
				triangles[i].pn[2] = _normals[index[index0 + 2] % _normals.Count];

				if (_tc.Count > 0)
				{
					triangles[i].pt[0] = Vector3.Normalize( _tangent[index[index0] % _tangent.Count]);
					triangles[i].pt[1] = Vector3.Normalize(_tangent[index[index0 + 1] % _tangent.Count]);
					triangles[i].pt[2] = Vector3.Normalize(_tangent[index[index0 + 2] % _tangent.Count]);

					triangles[i].pb[0] = Vector3.Normalize(_binormals[index[index0] % _binormals.Count]);
					triangles[i].pb[1] = Vector3.Normalize(_binormals[index[index0 + 1] % _binormals.Count]);
					triangles[i].pb[2] = Vector3.Normalize(_binormals[index[index0 + 2] % _binormals.Count]);

					triangles[i].uv[0] = _tc[index[index0] % _tc.Count];
					triangles[i].uv[1] = _tc[index[index0 + 1] % _tc.Count];
					triangles[i].uv[2] = _tc[index[index0 + 2] % _tc.Count];
				}

				// Copies all four slots. A vertex without a BoneWeightPair leaves the triangle's
				// bones and weights unchanged.
				for (int j = 0; j < 4; j++)
				{
					if (boneDatas[index[index0]] != null)
					{
						triangles[i].bones[0, j] = boneDatas[index[index0]].b[j];
						triangles[i].weights[0, j] = boneDatas[index[index0]].w[j];
					}

					if (boneDatas[index[index0 + 1]] != null)
					{
						triangles[i].bones[1, j] = boneDatas[index[index0 + 1]].b[j];
						triangles[i].weights[1, j] = boneDatas[index[index0 + 1]].w[j];
					}

					if (boneDatas[index[index0 + 2]] != null)
					{
						triangles[i].bones[2, j] = boneDatas[index[index0 + 2]].b[j];
						triangles[i].weights[2, j] = boneDatas[index[index0 + 2]].w[j];
					}
				}
			}

			FBXMesh fBXmesh = new FBXMesh();
			fBXmesh.properties = FBXproperties;
			fBXmesh.tiangles = triangles;

			return fBXmesh;
		}

		/// <summary>
		/// Reads a LimbNode's Properties60 and copies its Lcl translation, rotation and scale into
		/// every cluster whose boneName equals this model's name. This works only because the first
		/// pass has already named the bones.
		/// </summary>
		private static void ParseLimb(string name, StreamReader reader, Dictionary<string, FBXBone> bones,
			List<string> boneIndexList, Matrix transform)
		{
			string line = "";
			int c = 0;

			FBXProperties FBXproperties = null;
			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				// ParseProperties consumes the nested block through its closing brace, so its
				// braces are not counted here.
				if (line.StartsWith("Properties60:"))
				{
					FBXproperties = ParseProperties(reader);
				}
				else
				{
					if (line.EndsWith("{")) c++;
					if (line.EndsWith("}")) c--;
				}
			} while (c >= 0 && !reader.EndOfStream);

			if (FBXproperties != null)
			{
				foreach (FBXBone bone in bones.Values)
				{
					if (bone.boneName == name)
					{
						bone.InitialTranslations = FBXproperties.LclTranslation;
						bone.InitialRotation = FBXproperties.LclRotation;
						bone.InitialScale = FBXproperties.LclScale;
					}
				}
			}
		}

		/// <summary>
		/// First-pass reader for Objects. It builds FBXBone entries from Deformer lines of type
		/// Cluster and skips everything else by brace depth.
		/// </summary>
		private static void ParseObjectsBonePass(StreamReader reader, Dictionary<string, FBXBone> bones, 
			Matrix transform)
		{
			string line = "";
			int c = 0;

			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				if (line.StartsWith("Deformer:"))
				{
					string type = line.Substring(line.IndexOf(",") + 1).Replace("\"", "").Replace("{", "").Trim();

					// The name is the text between the first colon and the first comma, with
					// quotes removed. For Deformer: "SubDeformer::Cluster A", "Cluster" { this
					// gives SubDeformer::Cluster A, which must equal the id used in Connect lines.
					string name = line.Substring(line.IndexOf(":") + 1);
					name = name.Substring(0, name.IndexOf(",")).Replace("\"", "").Trim();

					switch (type)
					{
						case "Cluster":
							FBXBone bone = ParseBone(name, reader, transform);
							// Dictionary.Add throws on a repeated cluster name.
							bones.Add(name, bone);
							break;

						default:
							// Counts the opening brace of a non-cluster deformer so its body is
							// skipped.
							c++;
							break;
					}
				}
				else
				{
					if (line.EndsWith("{")) c++;
					if (line.EndsWith("}")) c--;
				}
			} while (c >= 0 && !reader.EndOfStream);
		}

		/// <summary>
		/// Reads one cluster block. Setting act for Transform without storing anything keeps that
		/// array's comma-led continuation lines out of the Weights or Indexes list read before it.
		/// </summary>
		private static FBXBone ParseBone(string name, StreamReader reader, Matrix transform)
		{
			string line = "";
			string act = "";
			int c = 0;

			List<int> index = new List<int>();
			List<float> weights = new List<float>();
			List<float> bindPose = new List<float>();
			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();
				//Indexes
				if (line.StartsWith("Indexes:") || (act == "Indexes" && line.StartsWith(",")))
				{
					act = "Indexes";
					string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
					string[] val = data.Split(",".ToCharArray());
					foreach (string s in val)
					{
						// Negative values are mapped the same way as polygon indexes: "-3" becomes
						// 2.
						int v = int.Parse(s.Replace("-", "").Trim());
						if (s.Contains("-")) v--;
						index.Add(v);
					}

				}

				//weights
				if (line.StartsWith("Weights:") || (act == "Weights" && line.StartsWith(",")))
				{
					act = "Weights";
					string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
					string[] val = data.Split(",".ToCharArray());
					foreach (string s in val)
					{
						weights.Add(float.Parse(s.Trim(), NumberFormatInfo.InvariantInfo));
					}
				}

				//transform
				if (line.StartsWith("Transform:") || (act == "Transform" && line.StartsWith(",")))
				{
					act = "Transform";
				}

				//TransformLink
				if (line.StartsWith("TransformLink:") || (act == "TransformLink" && line.StartsWith(",")))
				{
					act = "TransformLink";
					string data = line.Replace(act + ":", "").Trim().TrimStart(",".ToCharArray());
					string[] val = data.Split(",".ToCharArray());

					foreach (string s in val)
					{
						bindPose.Add(float.Parse(s.Trim(), NumberFormatInfo.InvariantInfo));
					}
				}

				// Braces are counted on every line, so the loop ends just after the cluster's
				// closing brace.
				if (line.EndsWith("{")) c++;
				if (line.EndsWith("}")) c--;
			} while (c >= 0 && !reader.EndOfStream);

			FBXBone bone = new FBXBone();
			bone.index = new int[index.Count];
			for (int i = 0; i < index.Count; i++)
			{
				bone.index[i] = index[i];
			}
			bone.weigths = new float[weights.Count];
			for (int i = 0; i < weights.Count; i++)
			{
				bone.weigths[i] = weights[i];
			}

			// The 16 values are taken in file order as M11 through M44. Any other count leaves the
			// identity.
			if (bindPose.Count == 16)
			{
				bone.bindPose = new Matrix(
					bindPose[0], bindPose[1], bindPose[2], bindPose[3],
					bindPose[4], bindPose[5], bindPose[6], bindPose[7],
					bindPose[8], bindPose[9], bindPose[10], bindPose[11],
					bindPose[12], bindPose[13], bindPose[14], bindPose[15]);
			}
			bone.bindPose *= transform;
			return bone;
		}

		// --------------------------------------------------------------------

		private static void CalcTB(Vector3 pEdge1, Vector3 pEdge2, Vector2 uvEdge1, Vector2 uvEdge2, ref Vector3 t, ref Vector3 b)
		{
			// For each position axis, the cross product of (edge component, du, dv) for the two
			// edges gives a plane normal (nx,ny,nz). Solving dp = T*du + B*dv for that axis gives
			// T = -ny/nx and B = -nz/nx. nx equals du1*dv2 - dv1*du2, so an axis adds nothing when
			// the UV triangle has zero area. Normalizing does not change the ratios.
			Vector3 binormal = Vector3.Cross(new Vector3(pEdge1.X, uvEdge1.X, uvEdge1.Y), new Vector3(pEdge2.X, uvEdge2.X, uvEdge2.Y));
			if (binormal.X != 0)
			{
				binormal.Normalize();
				t.X += (-binormal.Y / binormal.X);
				b.X += (-binormal.Z / binormal.X);
			}
			binormal = Vector3.Cross(new Vector3(pEdge1.Y, uvEdge1.X, uvEdge1.Y), new Vector3(pEdge2.Y, uvEdge2.X, uvEdge2.Y));
			if (binormal.X != 0)
			{
				binormal.Normalize();
				t.Y += (-binormal.Y / binormal.X);
				b.Y += (-binormal.Z / binormal.X);
			}
			binormal = Vector3.Cross(new Vector3(pEdge1.Z, uvEdge1.X, uvEdge1.Y), new Vector3(pEdge2.Z, uvEdge2.X, uvEdge2.Y));
			if (binormal.X != 0)
			{
				binormal.Normalize();
				t.Z += (-binormal.Y / binormal.X);
				b.Z += (-binormal.Z / binormal.X);
			}
		}

		// --------------------------------------------------------------------

		private static FBXProperties ParseProperties(StreamReader reader)
		{
			// Returned with defaults for any Lcl entry the block lacks.
			FBXProperties properties = new FBXProperties();
			string line = "";
			int c = 0;

			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				if (line.StartsWith("Property:"))
				{
					// Quotes are removed and the text split on commas, so s[0] is the property
					// name and s[3] to s[5] are the three components. For example, "Lcl
					// Translation" with values 1,2,3 gives s[3] = "1".
					string[] s = line.Substring(line.IndexOf(":") + 1).Replace("\"", "").Split(",".ToCharArray());

					string t = s[1].Trim();
					string name = s[0].Trim();
					switch (name)
					{
						case "Color":
							properties.Color = new Vector3(float.Parse(s[3].Trim(), NumberFormatInfo.InvariantInfo),
															float.Parse(s[4].Trim(), NumberFormatInfo.InvariantInfo),
															float.Parse(s[5].Trim(), NumberFormatInfo.InvariantInfo));
							break;
						case "Lcl Translation":
							properties.LclTranslation = new Vector3(float.Parse(s[3].Trim(), NumberFormatInfo.InvariantInfo),
											float.Parse(s[4].Trim(), NumberFormatInfo.InvariantInfo),
											float.Parse(s[5].Trim(), NumberFormatInfo.InvariantInfo));
							break;
						case "Lcl Rotation":
							properties.LclRotation = new Vector3(float.Parse(s[3].Trim(), NumberFormatInfo.InvariantInfo),
											float.Parse(s[4].Trim(), NumberFormatInfo.InvariantInfo),
											float.Parse(s[5].Trim(), NumberFormatInfo.InvariantInfo));
							break;
						case "Lcl Scaling":
							properties.LclScale = new Vector3(float.Parse(s[3].Trim(), NumberFormatInfo.InvariantInfo),
											float.Parse(s[4].Trim(), NumberFormatInfo.InvariantInfo),
											float.Parse(s[5].Trim(), NumberFormatInfo.InvariantInfo));
							break;
					}
				}
				if (line.EndsWith("{")) c++;
				if (line.EndsWith("}")) c--;
			} while (c >= 0 && !reader.EndOfStream);

			return properties;
		}

		/// <summary>
		/// Collects Connect lines as child/parent pairs. The "Model::" prefix is stripped so model
		/// names match LimbNode names, while other prefixes, such as cluster ids, remain and must
		/// match the keys read elsewhere verbatim.
		/// </summary>
		private static FBXConnections ParseConnections(StreamReader reader)
		{
			FBXConnections connections = new FBXConnections();
			string line = "";
			int c = 0;

			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				//Connect: "OP", "Model::Collisions", "Model::hands"
				if (line.StartsWith("Connect:"))
				{
					string[] s = line.Substring(line.IndexOf(":") + 1).Replace("\"", "").Split(",".ToCharArray());

					// For the line shown above, the child is Collisions and the parent is hands.
					connections.Add(s[1].Replace("Model::", "").Trim(), s[2].Replace("Model::", "").Trim());
				}
				if (line.EndsWith("{")) c++;
				if (line.EndsWith("}")) c--;
			} while (c >= 0 && !reader.EndOfStream);

			return connections;
		}

		/// <summary>
		/// Walks a Takes block and starts a new FBXAnimation at each Model line. T/R/S and X/Y/Z
		/// channel lines set the current curve and axis, Key lines collect into a buffer, and a
		/// Color line flushes the buffer into that curve's keys.
		/// </summary>
		private static List<FBXAnimation> ParseAnimation(StreamReader reader)
		{
			string line = "";
			int c = 0;

			string curve = "";
			string axis = "";
			string buffer = "";
			float defaultValue = 0;
			int refTime = 0;
			List<FBXAnimation> animations = new List<FBXAnimation>();
			FBXAnimation animation = null;

			do
			{
				line = reader.ReadLine();
				if (line == null) break;
				line = line.Trim();

				if (line.StartsWith("ReferenceTime:"))
				{
					// ReferenceTime's last comma-separated value, divided by the constant and
					// truncated, becomes a frame count that later Model entries copy as their
					// length.
					refTime = (int)(long.Parse(line.Substring(line.LastIndexOf(',') + 1)) / 1539538600L);
				}

				if (line.StartsWith("Model:"))
				{
					string name = line.Substring(line.IndexOf("::") + 2);
					name = name.Substring(0, name.IndexOf("\"")).Trim();

					if (animation != null)
					{
						animations.Add(animation);
					}

					animation = new FBXAnimation();
					animation.name = name;
					// Takes its length from the ReferenceTime read most recently before this line.
					animation.length = refTime;
				}

				if (line.StartsWith("Channel: \"T\"")) curve = "Translation";
				if (line.StartsWith("Channel: \"R\"")) curve = "Rotation";
				if (line.StartsWith("Channel: \"S\"")) curve = "Scale";
				// An axis channel nests inside a T, R or S channel, so the curve keeps the value
				// set by the enclosing channel.
				if (line.StartsWith("Channel: \"X\"")) axis = "X";
				if (line.StartsWith("Channel: \"Y\"")) axis = "Y";
				if (line.StartsWith("Channel: \"Z\"")) axis = "Z";

				//Default
				if (line.StartsWith("Default:"))
				{
					defaultValue = (float.Parse(line.Replace("Default:", "").Trim(), NumberFormatInfo.InvariantInfo));
				}

				//Key
				if (line.StartsWith("Key:") || (line.StartsWith(",")))
				{
					// Key data may continue on comma-led lines, so everything up to the channel's
					// Color line is concatenated.
					buffer += line.Replace("Key:", "");
				}

				//Color
				if (line.StartsWith("Color:"))
				{
					string[] s = buffer.Split(",".ToCharArray());
					for (int i = 0; i < s.Length; i++)
					{
						// Each "U" or "L" token ends one key, with its time two tokens earlier and
						// its value one token earlier. For example, " 0,5,L" gives time 0 and
						// value 5.
						if (s[i] == "U" || s[i] == "L")
						{
							SortedList<int, Vector3> v3 = null;
							switch (curve)
							{
								case "Translation":
									v3 = animation.Translations;
									break;

								case "Rotation":
									v3 = animation.Rotation;
									break;
								case "Scale":
									v3 = animation.Scale;
									break;
							}

							// Integer division truncates. For example, 3079077200 divided by
							// 1539538600 gives frame 2.
							int time = (int)(long.Parse(s[i - 2]) / 1539538600L);

							// Stored as an offset from the channel's Default. With Default 1, a
							// key of 1.5 gives 0.5.
							float value = float.Parse(s[i - 1], NumberFormatInfo.InvariantInfo) - defaultValue;

							if (!v3.ContainsKey(time))
							{
								// A new frame starts at zero, so axes without a key at that frame
								// read as zero.
								v3.Add(time, Vector3.Zero);
							}
							Vector3 v = v3[time];

							switch (axis)
							{
								case "X": v.X = value; break;
								case "Y": v.Y = value; break;
								case "Z": v.Z = value; break;
							}

							v3[time] = v;
						}
					}
					// Reset so the next channel starts with no Default, key buffer or axis.
					defaultValue = 0;
					buffer = "";
					axis = string.Empty;
				}

				if (line.EndsWith("{")) c++;
				if (line.EndsWith("}")) c--;
			} while (c >= 0 && !reader.EndOfStream);

			// The last Model's keys are not added inside the loop, so they are added here.
			if (animation != null)
			{
				animations.Add(animation);
			}

			return animations;
		}

		// --------------------------------------------------------------------

		private static string GetSingleValue(string line)
		{
			// Text after the first colon, trimmed. "FBXVersion: 6100" yields "6100".
			return line.Substring(line.IndexOf(":") + 1).Trim();
		}

		// --------------------------------------------------------------------


		private static BoneWeightPair[] GetBoneIndexWeight(string meshName, int VertexCount, Dictionary<string, FBXBone> bones, List<string> boneIndexList)
		{
			// SKINNING
			BoneWeightPair[] boneWeight = new BoneWeightPair[VertexCount];
			// With no bones at all, every vertex gets a pair that gives bone 0 a weight of 1 in
			// slot 0.
			if (boneIndexList.Count == 0)
			{
				for (int i = 0; i < boneWeight.Length; i++)
				{
					boneWeight[i] = new BoneWeightPair();
					boneWeight[i].w[0] = 1;
				}
			}

			// The bone index written is i, the position in the sorted name list. Only clusters
			// whose resolved meshName equals this mesh contribute.
			for (int i = 0; i < boneIndexList.Count; i++)
			{
				string boneName = boneIndexList[i];

				foreach (FBXBone bone in bones.Values)
				{
					if (bone.boneName == boneName && bone.meshName == meshName)
					{
						for (int j = 0; j < bone.index.Length; j++)
						{
							int index = bone.index[j];
							float weigth = bone.weigths[j];
							if (boneWeight[index] == null)
							{
								boneWeight[index] = new BoneWeightPair();
							}
							for (int k = 0; k < 4; k++)
							{
								// Fills the first free slot. Zero weights are skipped, and a fifth
								// or later influence on the same vertex finds no free slot and is
								// dropped.
								if (boneWeight[index].b[k] == 0 && boneWeight[index].w[k] == 0 && weigth > 0)
								{
									boneWeight[index].b[k] = i;
									boneWeight[index].w[k] = weigth;
									break;
								}
							}
						}
					}
				}
			}
			return boneWeight;
		}

		// --------------------------------------------------------------------

		private static Vector3 GetInterpolatedValue(int currentFrame, SortedList<int, Vector3> keyframes)
		{
			// Returns zero when the curve has no keys, and also when currentFrame is before the
			// first key or at or after the last key, since only segments [key i, key i+1) are
			// searched.
			if (keyframes.Count == 0) return Vector3.Zero;

			Vector3 fromTranslation = Vector3.Zero;
			Vector3 toTranslation = Vector3.Zero;
			int fromFrame = 0;
			int toFrame = 0;

			for (int frame = 0; frame < keyframes.Count - 1; frame++)
			{
				if (keyframes.Keys[frame] <= currentFrame &&
						keyframes.Keys[frame + 1] > currentFrame)
				{
					fromFrame = keyframes.Keys[frame];
					toFrame = keyframes.Keys[frame + 1];
					fromTranslation = keyframes.Values[frame];
					toTranslation = keyframes.Values[frame + 1];

					float timeScale = toFrame - (float)fromFrame;

					// The result is the per-frame step of the segment, not a position along it.
					// For keys {0:(0,0,0), 10:(5,0,0)}, frame 4 gives (0.5,0,0).
					Vector3 trans = (toTranslation - fromTranslation) * (1.0f / timeScale);

					// Only at frame 0 is the first key's value added. In the example above, frame
					// 0 gives (0.5,0,0) plus (0,0,0).
					if (currentFrame == 0)
					{
						trans += keyframes.Values[0];
					}

					return trans;
				}
			}
			return Vector3.Zero;
		}
	}
}

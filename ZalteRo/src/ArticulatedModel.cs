/*
 * Keeps a skinned mesh as triangles, a bone hierarchy and named animations, uploads the triangles
 * to a vertex buffer and feeds up to 24 bone matrices to an effect. Init must run with a device
 * before Render draws anything. Each frame, Update advances the "default" animation. SetBones then
 * writes each channel's interpolated matrix into the bone of the same index and asks every bone
 * for its skinning matrix under a new frame id. ArticulatedBone caches that matrix per id and
 * computes its parent first, so each bone is evaluated once per call. Animation blends two
 * neighbouring keyframes by the elapsed fraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using System.IO;


//CURRENT LIMITATIONS:
//
// max of 24 bones
namespace ZalteRo
{
    /// <summary>
    /// Bone i of bones drives BoneMatrix[i] and so every vertex whose blend indices name i; only
    /// the first 24 bones reach the shader.
    /// </summary>
    public class ArticulatedModel : IRenderable
    {

        private bool isInitialized = false;
        #region Articulated Skinning Model Structures

        private List<Triangle> triangles; //geometric data of model
        private List<ArticulatedBone> bones; //holds the same indecies as the bone matrices sent to the shader
        private Dictionary<string, Animation> animations = new Dictionary<string, Animation>();

        /// <summary>
        /// Query id passed to every bone; each SetBones call uses the current value and then
        /// increments it, so caches filled by the previous call are stale on the next.
        /// </summary>
        private int frameID = 0;
        #endregion

        #region Graphical Options

        /// <summary>
        /// Shared by every model and built by the first Init call that gets past the empty-triangle
        /// check; later models reuse it, so they all rely on the same Vertex layout.
        /// </summary>
        private static VertexDeclaration VBODeclaration; //Decalres the data we are sending to the shader

        private VertexBuffer VBO;  //Vertex Buffer Object

        private Texture colorMap;
        private Texture normalMap;
        private Texture maskMap;
        private Texture cubeMap;

        #endregion

        /// <summary>
        /// Axis-aligned bounds of the vertex positions, set by the list constructor and again by
        /// Init; until then a model from Load or the content reader reports zero vectors.
        /// </summary>
        private Vector3 min;
        private Vector3 max;

        //Bones
        private Matrix[] currentPose = new Matrix[24];

        #region Create from Content Pipeline (Importer/Processor)


        /// <summary>
        /// Reads a bone count, that many bones, a triangle count and that many triangles, in that
        /// order; bounds are left for Init to compute.
        /// </summary>
        internal ArticulatedModel(ContentReader input)
        {

            int numBones = input.ReadInt32();
            bones = new List<ArticulatedBone>(numBones);
            for (int i = 0; i < numBones; i++)
            {
                ArticulatedBone bone = input.ReadObject<ArticulatedBone>();
                bones.Add(bone);
            }
            // Parents are linked by name only after the whole list is read, because a bone may
            // name a parent that comes later in the stream.
            ResolveBoneParents();

            int numTri = input.ReadInt32();
            triangles = new List<Triangle>(numTri);
            for (int i = 0; i < numTri; i++)
            {
                Triangle tri = input.ReadObject<Triangle>();
                triangles.Add(tri);
            }

        }
        #endregion

        #region Construction
        public ArticulatedModel(string filename)
        {
            Load(filename);
        }

        /// <summary>
        /// Keeps references to the caller's lists, so later edits to them show up in the model; no
        /// name resolution runs, so bones keep whatever Parent links they already have.
        /// </summary>
        public ArticulatedModel(List<Triangle> triangles, List<ArticulatedBone> bones)
        {
            this.triangles = triangles;
            this.bones = bones;

            // Sentinels that any coordinate within ±100000 replaces. Example: corners (0,0,0),
            // (1,2,0) and (-1,0,3) give min (-1,0,0) and max (1,2,3).
            min = new Vector3(100000, 100000, 100000);
            max = new Vector3(-100000, -100000, -100000);

            for (int index = 0; index < triangles.Count; index++)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (triangles[index].p[i].X < min.X)
                    {
                        min.X = triangles[index].p[i].X;
                    }

                    if (triangles[index].p[i].Y < min.Y)
                    {
                        min.Y = triangles[index].p[i].Y;
                    }

                    if (triangles[index].p[i].Z < min.Z)
                    {
                        min.Z = triangles[index].p[i].Z;
                    }

                    if (triangles[index].p[i].X > max.X)
                    {
                        max.X = triangles[index].p[i].X;
                    }

                    if (triangles[index].p[i].Y > max.Y)
                    {
                        max.Y = triangles[index].p[i].Y;
                    }

                    if (triangles[index].p[i].Z > max.Z)
                    {
                        max.Z = triangles[index].p[i].Z;
                    }
                }
            }
        }
        #endregion

        #region Read/Write (IO)
        /// <summary>
        /// Only triangles are read from the file. Bones and bounds are left unchanged; a model
        /// built this way starts with an empty bone list.
        /// </summary>
        public void Load(string filename)
        {
            if (bones == null)
                bones = new List<ArticulatedBone>();

            // The file is a 32-bit triangle count followed by that many records in Triangle.Read's
            // format, the same layout Save writes.
            FileStream fs = File.OpenRead(filename);
            BinaryReader br = new BinaryReader(fs);

            int size = br.ReadInt32();
            triangles = new List<Triangle>(size);
            for (int i = 0; i < size; i++)
            {
                triangles.Add(Triangle.Read(br));
            }
            br.Close();
            fs.Close();

        }

        /// <summary>
        /// Writes only the triangle count and the triangles; bones, animations and textures are not
        /// stored, so Load restores geometry alone.
        /// </summary>
        public void Save(string filename)
        {
            FileStream fs = File.OpenWrite(filename);
            BinaryWriter bw = new BinaryWriter(fs);

            int size = triangles.Count;
            bw.Write(size);
            foreach (Triangle tri in triangles)
                tri.Write(bw);
            bw.Close();
            fs.Close();
        }
        #endregion

        #region Animations

        /// <summary>
        /// A null animation is ignored; a name already present is overwritten, so the last
        /// animation added under a name wins.
        /// </summary>
        public void AddAnimation(string name, Animation animation)
        {
            if (animation == null)
                return;

            if (animations.ContainsKey(name))
            {
                animations[name] = animation;
            }
            else
            {
                animations.Add(name, animation);
            }

        }

        public void AddAnimationRemapByName(string name, Animation animation)
        {
            if (animation == null)
                return;

            if (animations.ContainsKey(name))
            {
                animations[name] = animation;
            }
            else
            {
                animations.Add(name, animation);
            }
        }

        public void AddAnimation(string name, Animation animation, int[] remapping)
        {
            if (animation == null)
                return;

            if (animations.ContainsKey(name))
            {
                animations[name] = animation;
            }
            else
            {
                animations.Add(name, animation);
            }
        }
        #endregion

        #region Init(Declare OpenGL/DirectX to use Shaders and Stream Data to GFX Memery)
        /// <summary>
        /// Expands triangle k into vertices 3k, 3k+1 and 3k+2, because the buffer is drawn without
        /// indices as a plain triangle list. With no triangles it returns before allocating
        /// anything, which leaves VBO null, so Render does nothing, and leaves isInitialized false.
        /// </summary>
        public void Init(GraphicsDevice device)
        {
            if (triangles == null || triangles.Count == 0)
            {
                return;
            }

            VBO = new VertexBuffer(device, typeof(Vertex), triangles.Count * 3, BufferUsage.WriteOnly);

            Vertex[] verts = new Vertex[triangles.Count * 3];
            if (VBODeclaration == null)
            {
                // Offsets are running byte totals of the element sizes (Vector4 16, Vector2 8,
                // Vector3 12): 0, 16, 24, 36, 48, 60, 76. They have to match the field order and
                // sizes of the Vertex struct.
                VertexElement[] elements =
                {
                new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 0), //position
                new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),  //texture coordinates
                new VertexElement(0, 24, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0), //normals
                new VertexElement(0, 36, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Tangent, 0), //tangents
                new VertexElement(0, 48, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Binormal, 0), //binormals
                new VertexElement(0, 60, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.BlendWeight, 0), //blend weights
                new VertexElement(0, 76, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.BlendIndices, 0) //blend indices (4 bones)
                };
                VBODeclaration = new VertexDeclaration(device, elements);
            }

            min = new Vector3(100000, 100000, 100000);
            max = new Vector3(-100000, -100000, -100000);

            for (int index = 0; index < triangles.Count; index++)
            {
                for (int i = 0; i < 3; i++)
                {
                    // w = 1 lets the translation part of the bone matrices act on the position.
                    verts[3 * index + i].p = new Vector4(triangles[index].p[i], 1);
                    verts[3 * index + i].uv = triangles[index].uv[i];
                    verts[3 * index + i].n = triangles[index].pn[i];
                    verts[3 * index + i].t = triangles[index].pt[i];
                    verts[3 * index + i].b = triangles[index].pb[i];
                    // Up to four bone influences per vertex; the indices travel as floats because
                    // the declaration marks them as a Vector4.
                    verts[3 * index + i].bones = new Vector4(triangles[index].bones[i, 0], triangles[index].bones[i, 1], triangles[index].bones[i, 2], triangles[index].bones[i, 3]);
                    verts[3 * index + i].w = new Vector4(triangles[index].weights[i, 0], triangles[index].weights[i, 1], triangles[index].weights[i, 2], triangles[index].weights[i, 3]);


                    if (verts[3 * index + i].p.X < min.X)
                    {
                        min.X = verts[3 * index + i].p.X;
                    }

                    if (verts[3 * index + i].p.Y < min.Y)
                    {
                        min.Y = verts[3 * index + i].p.Y;
                    }

                    if (verts[3 * index + i].p.Z < min.Z)
                    {
                        min.Z = verts[3 * index + i].p.Z;
                    }

                    if (verts[3 * index + i].p.X > max.X)
                    {
                        max.X = verts[3 * index + i].p.X;
                    }

                    if (verts[3 * index + i].p.Y > max.Y)
                    {
                        max.Y = verts[3 * index + i].p.Y;
                    }

                    if (verts[3 * index + i].p.Z > max.Z)
                    {
                        max.Z = verts[3 * index + i].p.Z;
                    }
                }
            }

            VBO.SetData<Vertex>(verts);
            isInitialized = true;
        }
        #endregion

        public void DeInit()
        {
            if (VBO != null)
            {
                VBO.Dispose();
            }

        }

        public void InitTextures(Texture color, Texture normal, Texture mask, TextureCube cube)
        {
            colorMap = color;
            normalMap = normal;
            maskMap = mask;
            cubeMap = cube;
        }

        public void Init(GraphicsDevice device, Texture color, Texture normal, Texture mask, TextureCube cube)
        {
            Init(device);
            InitTextures(color, normal, mask, cube);

        }

        #region Update(Based on Time Elapsed)
        /// <summary>
        /// Only the "default" animation advances; Animation.Get multiplies the accumulated time by
        /// its fps, so with fps 30 the time is in seconds.
        /// </summary>
        public void Update(float time)
        {
            if (animations.ContainsKey("default"))
                animations["default"].Update(time);
        }
        #endregion
        #region Render (Call Shader Code and Graphical Data)

        //Stream the graphical data
        public void SetTextures(Effect effect)
        {
            // A null effect is ignored. The normal map goes to the parameter named BumpMap, and
            // the other maps go to parameters of their own names. A null map is skipped, leaving
            // the effect's previous value in place. CommitChanges pushes the new values when this
            // runs inside an active pass.
            if (effect == null)
                return;

            if (colorMap != null)
                effect.Parameters["ColorMap"].SetValue(colorMap);

            if (normalMap != null)
                effect.Parameters["BumpMap"].SetValue(normalMap);

            if (maskMap != null)
                effect.Parameters["MaskMap"].SetValue(maskMap);

            if (cubeMap != null)
                effect.Parameters["CubeMap"].SetValue(cubeMap);

            effect.CommitChanges();

        }
        /// <summary>
        /// Returns without drawing when Init never created a buffer. Sets textures but not bone
        /// matrices, so a SetBones overload has to run first for skinned output.
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            if (VBO == null)
            {
                return;
            }

            device.VertexDeclaration = VBODeclaration;
            device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));

            SetTextures(effect);

            device.DrawPrimitives(PrimitiveType.TriangleList, 0, triangles.Count);

        }
        #endregion

        public float Flash
        {
            get
            {
                return 0;
            }
        }

        public Vector3 Min
        {
            get { return min; }
        }

        public Vector3 Max
        {
            get { return max; }
        }


        /// <summary>
        /// With a "default" animation, channel i's interpolated matrix becomes bone i's local
        /// transform. Every bone is then queried under the same frameID, so a parent shared by
        /// several children is computed once. Slots from bones.Count up to 23 get identity, and
        /// bones past the 24th are not sent.
        /// </summary>
        public void SetBones(Effect effect)
        {

            Matrix[] boneTransforms = new Matrix[24];

            for (int i = 0; i < bones.Count; i++)
            {
                if (animations.ContainsKey("default"))
                {
                    // Channel i is looked up for every bone i, so the animation must have at least
                    // as many channel slots as the model has bones.
                    bones[i].Set(animations["default"].Get(i));
                }
            }

            for (int i = 0; i < 24; i++)
            {
                if (i < bones.Count)
                {
                    boneTransforms[i] = bones[i].GetBone(frameID);
                }
                else
                {
                    boneTransforms[i] = Matrix.Identity;
                }
            }
            //Send Bone Data to Hardware
            effect.Parameters["BoneMatrix"].SetValue(boneTransforms);
            effect.CommitChanges();

            // Advanced after the upload so the next call recomputes; Markers reads frameID - 1 to
            // see this pose.
            frameID++;
            //Bone Transforms are Sent to Shader
        }

        /// <summary>
        /// Poses a bone list the model does not own, such as one returned by CopyBones, against
        /// this model's geometry. A null animation leaves those bones' local transforms unchanged.
        /// frameID is shared with the other overload, and the matrices pass through the reused
        /// currentPose array.
        /// </summary>
        public void SetBones(Effect effect, Animation animation, List<ArticulatedBone> otherBones)
        {
            if (otherBones == null)
            {
                return;
            }


            if (animation != null)
            {
                for (int i = 0; i < otherBones.Count; i++)
                {
                    otherBones[i].Set(animation.Get(i));
                }
            }


            for (int i = 0; i < 24; i++)
            {
                if (i < otherBones.Count)
                {
                    currentPose[i] = otherBones[i].GetBone(frameID);
                }
                else
                {
                    currentPose[i] = Matrix.Identity;
                }
            }
            //Send Bone Data to Hardware
            effect.Parameters["BoneMatrix"].SetValue(currentPose);
            effect.CommitChanges();

            frameID++;
            //Bone Transforms are Sent to Shader
        }

        /// <summary>
        /// Copies every bone, then re-points each copy's Parent to the copy with the same name, so
        /// the new list forms its own hierarchy. Matching takes the first copy with that name; a
        /// parent whose name has no match stays the original bone of this model.
        /// </summary>
        public List<ArticulatedBone> CopyBones()
        {
            List<ArticulatedBone> output = new List<ArticulatedBone>(bones.Count);
            for (int i = 0; i < bones.Count; i++)
            {
                ArticulatedBone bone = bones[i];
                output.Add(bone.Copy());
            }

            //Resolve bone references
            for (int i = 0; i < output.Count; i++)
            {
                ArticulatedBone bone = output[i];
                if (bone.Parent != null)
                    //Search for new parent
                    for (int j = 0; j < output.Count; j++)
                    {
                        ArticulatedBone candidate = output[j];
                        if (bone.Parent.Name == candidate.Name)
                        {
                            bone.Parent = candidate;
                            break;
                        }
                    }
            }
            return output;
        }

        #region Bone Structure (Resolve Parent Child Relationship)
        /// <summary>
        /// Links each bone to the first bone whose Name equals its ParentName. A bone with an empty
        /// ParentName, or one naming no bone in the list, keeps a null Parent and is treated as a
        /// root by UpdateBones.
        /// </summary>
        void ResolveBoneParents()
        {
            for (int i = 0; i < bones.Count; i++)
            {
                ArticulatedBone bone = bones[i];

                if (bone.ParentName != string.Empty)
                {
                    //Search for new parent
                    for (int j = 0; j < bones.Count; j++)
                    {
                        ArticulatedBone candidate = bones[j];
                        if (bone.ParentName == candidate.Name)
                        {
                            bone.Parent = candidate;

                            break;
                        }
                    }
                }
            }
        }
        #endregion




        public bool IsInitialized
        {
            get { return isInitialized; }

        }



        #region Get/Set
        public Texture ColorMap
        {
            get { return colorMap; }
            set { colorMap = value; }
        }

        public Texture NormalMap
        {
            get { return normalMap; }
            set { normalMap = value; }
        }

        public Texture MaskMap
        {
            get { return maskMap; }
            set { maskMap = value; }
        }

        public Texture CubeMap
        {
            get { return cubeMap; }
            set { cubeMap = value; }
        }



        /// <summary>
        /// Builds a new list on every read: each bone's bind pose times its matrix from the most
        /// recent SetBones. If read before any SetBones, the id is -1, so every bone recomputes
        /// from its current local transform.
        /// </summary>
        public List<Matrix> Markers
        {
            get
            {
                List<Matrix> output = new List<Matrix>();
                for (int i = 0; i < bones.Count; i++)
                {
                    ArticulatedBone bone = bones[i];
                    // Uses the id of the most recent SetBones call (frameID has since moved on),
                    // so it reflects that pose and leaves the next id uncached.
                    output.Add(bone.BindPose * bone.GetBone(frameID - 1));
                }
                return output;
            }
        }

        #endregion

        #region Skinned Model Withdrawls

        /// <summary>
        /// This is the live list: edits change the drawn geometry only after Init runs again,
        /// because the vertex buffer holds its own uploaded copy.
        /// </summary>
        public List<Triangle> Triangles
        {
            get { return triangles; }
        }

        public List<ArticulatedBone> Bones
        {
            get { return bones; }
        }

        public Dictionary<string, Animation> Animations
        {
            get { return animations; }
        }
        #endregion

    }

    //A bone of the skeleton, transformed relative to its parent
    public class ArticulatedBone
    {
        #region Bone Structures
        /// <summary>
        /// Null for a root; set later by ResolveBoneParents, CopyBones or the Parent setter.
        /// </summary>
        private ArticulatedBone parentBone;
        private string name = string.Empty;
        private string parentName = string.Empty;

        private Matrix bindPose = Matrix.Identity;
        /// <summary>
        /// Replaced by Set each time an animation drives the bone, or multiplied onto by Transform.
        /// </summary>
        private Matrix localTranformation = Matrix.Identity;
        private Matrix tranformedBone = Matrix.Identity;
        private Matrix bone = Matrix.Identity;

        /// <summary>
        /// Query id of the cached result. -1 means nothing is cached, and -1 is never stored, so
        /// such queries never hit the cache.
        /// </summary>
        private int currentQueryID = -1;
        #endregion

        #region Construction
        public ArticulatedBone(string name, Matrix bind)
        {
            this.name = name;
            bindPose = bind;
        }

        internal ArticulatedBone(ContentReader input)
        {
            name = input.ReadString();
            parentName = input.ReadString();
            bindPose = input.ReadMatrix();
        }

        /// <summary>
        /// Copies every field except the query cache, so the copy recomputes on its first query;
        /// Parent still points at this bone's parent until CopyBones re-links it.
        /// </summary>
        public ArticulatedBone Copy()
        {
            ArticulatedBone output = new ArticulatedBone(name, bindPose);
            output.parentName = parentName;
            output.parentBone = parentBone;
            output.localTranformation = localTranformation;
            output.tranformedBone = tranformedBone;
            output.bone = bone;
            return output;
        }
        #endregion

        #region Query
        public Matrix GetTransformedBone(int queryID)
        {
            UpdateBones(queryID);
            return tranformedBone;
        }

        public Matrix GetBone(int queryID)
        {
            UpdateBones(queryID);
            return bone;
        }

        //Only recalculates once per query, a query of -1 always recalculates
        private void UpdateBones(int queryID)
        {
            // Recomputes when the id differs from the cached one or is -1; a repeated id returns
            // the cached matrix.
            if (currentQueryID != queryID || queryID == -1)
            {
                Matrix parentTransform;
                if (parentBone != null)
                {
                    // The parent is brought up to date under the same id first, so a chain is
                    // evaluated from the root down, once per id.
                    parentTransform = parentBone.GetTransformedBone(queryID);
                }
                else
                {
                    parentTransform = Matrix.Identity;
                }

                // This reduces to Inverse(bindPose) * local * bindPose * parent: a vertex is moved
                // into the bone's frame, transformed, moved back, then carried by the parent.
                // Example: with bindPose a translation by (0,2,0) and local a rotation, the
                // rotation pivots about (0,2,0). With local = identity the result equals the
                // parent's matrix.
                tranformedBone = parentTransform * Matrix.Invert(bindPose * parentTransform) * localTranformation * (bindPose * parentTransform);
                bone = tranformedBone;

                if (queryID != -1)
                {
                    currentQueryID = queryID;
                }
            }
        }
        #endregion

        #region Get/Set
        public string Name
        {
            get { return name; }
        }

        public string ParentName
        {
            get { return parentName; }
        }

        public ArticulatedBone Parent
        {
            get { return parentBone; }
            set { parentBone = value; }
        }

        public Matrix BindPose
        {
            get { return bindPose; }
        }

        public Matrix Transformation
        {
            get { return localTranformation; }
        }

        /// <summary>
        /// Multiplies on the right, so with XNA's row vectors the new transform applies after the
        /// existing one; a later Set discards the accumulated result.
        /// </summary>
        public void Transform(Matrix transform)
        {
            localTranformation *= transform;
        }

        public void Set(Matrix matrix)
        {
            localTranformation = matrix;
        }
        #endregion
    }

    //This is a sequence of transformation on a bone
    public class Animation
    {

        #region Animation Structures

        private int length = 0;
        private float currentTime = 0;
        /// <summary>
        /// fps turns time into frame numbers in Get; spf is a fixed 1/30 second per frame and is
        /// used only by SetUnitTime.
        /// </summary>
        private float fps = 30;
        private float spf = (1 / 30.0f);

        /// <summary>
        /// Slot i drives bone i; an empty slot makes Get return identity.
        /// </summary>
        private AnimationChannel[] channels; //An array of animations per bone


        #endregion


        #region Read from the Content Pipeline
        internal Animation(ContentReader input)
        {

        }
        #endregion

        public Animation(int channelCount, int length)
        {
            this.length = length;
            channels = new AnimationChannel[channelCount];
        }

        #region Update
        public void Update(float time)
        {
            currentTime += time;
        }

        /// <summary>
        /// Clamps the argument to [0, 1] and maps it onto the clip. With length 60, 0.5 gives 60 *
        /// (1/30) * 0.5 = 1 second, which is frame 30; 1 gives frame 60, which Get wraps to 0.
        /// </summary>
        public void SetUnitTime(float unitLength)
        {
            if (unitLength > 1)
                unitLength = 1;

            if (unitLength < 0)
                unitLength = 0;

            currentTime = (length * spf) * unitLength;
        }

        /// <summary>
        /// currentTime * fps gives a frame position: its whole part, modulo length, picks key i and
        /// its fraction blends toward key i + 1 element by element. Example: 1.25 s at 30 fps is
        /// 37.5, so with length 30 it mixes keys 7 and 8 equally. On the last key, i + 1 is out of
        /// range and identity is returned.
        /// </summary>
        public Matrix Get(int channelIndex)
        {

            float beta = (currentTime * fps) % 1;
            int i = ((int)(currentTime * fps)) % length;

            if (channels[channelIndex] != null && i + 1 < length)
            {
                return Matrix.Lerp(channels[channelIndex].Absolute[i + 0], channels[channelIndex].Absolute[i + 1], beta);
            }

            return Matrix.Identity;
        }
        #endregion



        #region AddChannel
        /// <summary>
        /// Out-of-range indices are ignored; an existing channel at that index is replaced.
        /// </summary>
        public void AddChannel(string name, int channelIndex, Matrix startPose, Matrix[] transformation)
        {
            if (channelIndex < 0 || channelIndex >= channels.Length)
                return;

            channels[channelIndex] = new AnimationChannel(name, length, startPose, transformation);

        }
        #endregion

        internal AnimationChannel[] Channels
        {
            get { return channels; }
        }

        public int Length
        {
            get { return length; }
        }
    }
}

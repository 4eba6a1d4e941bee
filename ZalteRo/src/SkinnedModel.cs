/*
 * Loads a triangle mesh, either from a binary dump of bounds, faces and skinned vertices or from
 * an OBJ text file, and turns it into an XNA vertex and index buffer. Both loaders fill Faces and
 * Vertices and group the faces into per-material runs held in materialIndices and
 * materialPolyCount; only the binary path sorts the faces first. CreateVertexBuffer must run after
 * a load: it rebuilds normals, tangents and binormals from the geometry, recomputes the bounds and
 * writes three unshared vertices per face. Render then draws from those buffers, either in one
 * call or in one call per material run, and binds textures through SetTextures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Globalization;

namespace ZalteRo
{
	/// <summary>
	/// Per-vertex record holding position v, normal n, texture coordinate uv, tangent t, binormal
	/// b, and four bone indices with their blend weights. Every field is zero until read.
	/// </summary>
	public class SkinnedModelVertex
	{
		public vector v=new vector(),n=new vector(),uv=new vector(),t=new vector(),b=new vector();
		public float[] weights=new float[4];
		public int[] bones=new int[4];
		public SkinnedModelVertex() {
			for (int i=0;i<4;i++) 
            {
                weights[i]=0;
                bones[i]=0;
            }
		}
		/// <summary>
		/// Reads in the binary model's order: five vectors of three floats, then four float weights
		/// and four int bone indices, for 92 bytes per vertex.
		/// </summary>
		public void Read(BinaryReader br) {
			v.Read(br);
			n.Read(br);
			uv.Read(br);
			t.Read(br);
			b.Read(br);
			for (int i=0;i<4;i++) weights[i]=br.ReadSingle();
			for (int i=0;i<4;i++) bones[i]=br.ReadInt32();
		}
        /// <summary>
        /// Centroid of the three positions; multiplying the sum by 0.33333333 divides it by 3. For
        /// (0,0,0), (3,0,0) and (0,3,6) the result is about (1,1,2).
        /// </summary>
        public static vector Average(SkinnedModelVertex v1, SkinnedModelVertex v2, SkinnedModelVertex v3) {
            return (v1.v + v2.v + v3.v) * 0.33333333f;
        }
    }
	
	/// <summary>
	/// Triangle given by three indices into the model's Vertices array, with a material id,
	/// per-corner texture coordinates, and a centroid that only the binary loader fills in.
	/// </summary>
	public class SkinnedModelFace : IComparable<SkinnedModelFace>     
    {
		public int v1,v2,v3;
		public int matID;
        public vector center;
		public vector[] uv=new vector[3];
		public SkinnedModelFace() {
			matID=v1=v2=v3=0;
        }
        private void Set(int i1, int i2, int i3)
        {
            this.v1 = i1;
            this.v2 = i2;
            this.v3 = i3;
        }
        public SkinnedModelFace(int i1, int i2, int i3) {
			this.v1=i1;
			this.v2=i2;
			this.v3=i3;
		}
		/// <summary>
		/// Reads three int vertex indices, three texture-coordinate vectors and an int material id,
		/// for 52 bytes per face. center stays null until Load computes it.
		/// </summary>
		public void Read(BinaryReader br) {
			v1=br.ReadInt32();
			v2=br.ReadInt32();
			v3=br.ReadInt32();
			for (int i=0;i<3;i++) {
				uv[i]=new vector();
				uv[i].Read(br);
			}
			matID=br.ReadInt32();
		}	
		/// <summary>
		/// Orders by material id first, so the faces of one material form a contiguous run. Within
		/// a material it orders by descending centroid z: comparing the negated values puts z = 5
		/// before z = 2. When either centroid is null, only the material decides.
		/// </summary>
		public int CompareTo(SkinnedModelFace other) {
            int result = this.matID.CompareTo(other.matID);
            if (result == 0 && this.center !=null && other.center != null)
            {
              result =  (-this.center.z).CompareTo(-other.center.z) ;
              }
            return result;
		}
	}
	public class SkinnedModel : GraphicAvatar
    {
		
		/// <summary>
		/// These counts match the lengths of Faces and Vertices; the OBJ loader sets VertexNumber
		/// to three per face.
		/// </summary>
		public int FaceNumber;
		public int VertexNumber;
		/// <summary>
		/// This sets the size of the texture arrays and of the per-material tables, so material ids
		/// must lie in 0..9.
		/// </summary>
		public const int maxTextureChannels=10;
		public SkinnedModelFace[] Faces;
		public SkinnedModelVertex[] Vertices;
		public vector LowerBound=new vector(), UpperBound=new vector();
		protected VertexDeclaration VBODeclaration;
		/// <summary>
		/// Created by CreateVertexBuffer; Render does nothing while VBO is null.
		/// </summary>
		protected VertexBuffer VBO=null;
		protected IndexBuffer IBO=null;
		/// <summary>
		/// Set at the end of a load; CreateVertexBuffer returns early without it.
		/// </summary>
		protected bool isLoaded=false;
		/// <summary>
		/// When false, Render draws everything in one call with the textures of channel 1. When
		/// true, it makes one draw per material run, each with that material's textures.
		/// </summary>
		public bool useMultiTextureChannels=false;
        // Texture definition
        public Texture[] colorMap = new Texture[maxTextureChannels];
        public Texture[] normalMap = new Texture[maxTextureChannels];
        public Texture[] maskMap = new Texture[maxTextureChannels];
        public Texture[] cubeMap = new Texture[maxTextureChannels];
		/// <summary>
		/// materialIndices[m] is the position in Faces of the first face of material m, and
		/// materialPolyCount[m] is its face count. Render skips materials whose count is 0.
		/// </summary>
		protected int[] materialIndices = new int[maxTextureChannels];
		protected int[] materialPolyCount = new int[maxTextureChannels];
		public SkinnedModel () {
		}
		public SkinnedModel(string filename) {
            this.Load(filename, 1.0f);
		}
        public SkinnedModel(string filename, float scale) { 
            this.Load(filename, scale); 
        }
        public void Load(string filename)
        {
            this.Load(filename, 1.0f);
        }

        /// <summary>
        /// Chooses the loader by extension. Exactly ".obj", compared case-sensitively, goes to
        /// LoadObj; anything else is read as the binary layout.
        /// </summary>
        public void Load(string filename, float scale)
        {
            
            if (!File.Exists(filename)) 
                throw new Exception("Model \"" + filename + "\" not found");
            if (Path.GetExtension(filename) == ".obj") LoadObj(filename, scale);
            else
            {
                // Binary layout: lower and upper bounds, face count, vertex count, then all faces
                // followed by all vertices. Only positions are scaled; normals and tangents are
                // kept as read.
                FileStream fs = File.OpenRead(filename);
                BinaryReader br = new BinaryReader(fs);
                LowerBound.Read(br);
                UpperBound.Read(br);
                FaceNumber = br.ReadInt32();
                VertexNumber = br.ReadInt32();
                Faces = new SkinnedModelFace[FaceNumber];
                Vertices = new SkinnedModelVertex[VertexNumber];
                int i;
                for (i = 0; i < FaceNumber; i++)
                {
                    Faces[i] = new SkinnedModelFace();
                    Faces[i].Read(br);
                }
                for (i = 0; i < VertexNumber; i++)
                {
                    Vertices[i] = new SkinnedModelVertex();
                    Vertices[i].Read(br);
                    Vertices[i].v.scale(scale);
                }
                br.Close();
                fs.Close();
                // Centroids are computed before sorting so CompareTo can order by depth within a
                // material. Every face index must be valid for Vertices.
                for (i = 0; i < FaceNumber; i++)
                    Faces[i].center = SkinnedModelVertex.Average(Vertices[Faces[i].v1], Vertices[Faces[i].v2], Vertices[Faces[i].v3]);
                Array.Sort(Faces);
                // Walks the sorted faces and records each run of equal material ids. For sorted
                // ids 0,0,1,1,1 this gives materialIndices[0]=0, materialPolyCount[0]=2,
                // materialIndices[1]=2 and materialPolyCount[1]=3. At least one face is required,
                // and an id outside 0..maxTextureChannels-1 throws.
                int matid = Faces[0].matID;
                int count = 0;
                materialIndices[Faces[0].matID] = 0;
                for (i = 0; i < FaceNumber; i++)
                {
                    if (Faces[i].matID != matid)
                    {
                        materialIndices[Faces[i].matID] = i;
                        materialPolyCount[matid] = count;
                        count = 0;
                        matid = Faces[i].matID;
                    }
                    count++;
                }
                // The last run is closed after the loop, because no later change of id triggers
                // it.
                materialPolyCount[matid] = count;
                isLoaded = true;
            }
        }
        /// <summary>
        /// Reads OBJ lines into temporary lists, then builds one SkinnedModelFace per triangle with
        /// every face set to material 1. usemtl names are stored per parsed face but never reach
        /// matID.
        /// </summary>
        private void LoadObj(string filename, float scale)
        {
            if (!File.Exists(filename))
                throw new Exception("Model \"" + filename + "\" not found");
            TextReader tr = new StreamReader(filename);
            List<OBJVertex> vertices = new List<OBJVertex>();
            List<OBJNormal> normals = new List< OBJNormal >();
            List<OBJTexture> textures = new List<OBJTexture>();
            List<OBJFace> faces = new List<OBJFace>();
            String l;
            String Mat = "";
            while ((l = tr.ReadLine()) != null)
            {
                // Each pair of spaces collapses to one before the single-space splits below.
                l = l.Replace("  ", " ");
                if (l.StartsWith("v "))
                {
                    String[] parse = l.Split(" ".ToCharArray());

                    if (parse != null)
                    {
                        OBJVertex aux = default(OBJVertex);
                        // Swaps the Y and Z axes, negates the new Y, then scales: "v 1 2 3" with
                        // scale 2 gives (2, -6, 4).
                        aux.X = float.Parse(parse[1], CultureInfo.InvariantCulture.NumberFormat) * scale;

                        aux.Y = -float.Parse(parse[3], CultureInfo.InvariantCulture.NumberFormat) * scale;
                        aux.Z = float.Parse(parse[2], CultureInfo.InvariantCulture.NumberFormat) * scale;

                        vertices.Add(aux);
                    }
                }
                else if (l.StartsWith("vt"))
                {
                    String[] parse = l.Split(" ".ToCharArray());
                    if (parse != null)
                    {
                        OBJTexture aux = default(OBJTexture);
                        aux.U = float.Parse(parse[1], CultureInfo.InvariantCulture.NumberFormat);
                        // The V coordinate is negated, which flips the texture vertically.
                        aux.V = - float.Parse(parse[2], CultureInfo.InvariantCulture.NumberFormat);
                        textures.Add(aux);
                    }
                }
                else if (l.StartsWith("vn"))
                {
                    String[] parse = l.Split(" ".ToCharArray());
                    if (parse != null)
                    {
                        OBJNormal aux = default(OBJNormal);
                        aux.X = float.Parse(parse[1], CultureInfo.InvariantCulture.NumberFormat);
                        // Normals get the same axis swap as positions, but no scale.
                        aux.Y = - float.Parse(parse[3], CultureInfo.InvariantCulture.NumberFormat);
                        aux.Z = float.Parse(parse[2], CultureInfo.InvariantCulture.NumberFormat);
                        normals.Add(aux);
                    }
                }
                else if (l.StartsWith("f "))
                {
                    // Empty entries are dropped here, so extra spaces do not change the corner
                    // count.
                    string[] parse = l.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (parse != null)
                    {
                        // A triangle gives one face and a quad 1,2,3,4 is split into 1,2,3 and
                        // 1,3,4. Faces of any other size are skipped.
                        if (parse.Length == 4)
                            faces.Add(ParseFaceFromObj(parse[1], parse[2], parse[3],Mat));
                        if (parse.Length == 5)
                        {
                            faces.Add(ParseFaceFromObj(parse[1], parse[2], parse[3], Mat));
                            faces.Add(ParseFaceFromObj(parse[1], parse[3], parse[4],Mat));
                        }
                    }
                }
                else if (l.StartsWith("usemtl"))
                {
                    string[] parse = l.Split(" ".ToCharArray());
                    // Every later face stores this name until the next usemtl.
                    Mat = parse[1];
                }
            }
            tr.Close();
            // A file without texture coordinates gets one at 0, 0 for the faces' empty fields.
            if (textures.Count == 0)
                textures.Add(default(OBJTexture));

            // OBJ vertex indices are used directly as positions in Vertices, which has three slots
            // per face. An OBJ vertex index of 3 * face count or more therefore throws.
            FaceNumber = faces.Count;
            VertexNumber = FaceNumber*3;
            Faces = new SkinnedModelFace[FaceNumber];
            Vertices = new SkinnedModelVertex[VertexNumber];

            for (int i = 0; i < FaceNumber; i++)
            {
                Faces[i] = new SkinnedModelFace(faces[i].v1, faces[i].v2, faces[i].v3);
                Faces[i].matID = 1;

                // A vertex shared by several faces is recreated for each one, so its normal and uv
                // come from the last face that uses it. The per-corner texture coordinates survive
                // in Faces[i].uv, which is what the buffers use. Slots no face references stay
                // null. The file needs at least one normal line, because missing normal indices
                // point at the first entry.
                Vertices[Faces[i].v1] = new SkinnedModelVertex();
                Vertices[Faces[i].v1].v = new vector(vertices[faces[i].v1].X, vertices[faces[i].v1].Y, vertices[faces[i].v1].Z);
                Vertices[Faces[i].v1].n = new vector(normals[faces[i].n1].X, normals[faces[i].n1].Y, normals[faces[i].n1].Z);
                Vertices[Faces[i].v1].uv = new vector(textures[faces[i].t1].U, textures[faces[i].t1].V,0);
                Faces[i].uv[0] = new vector(textures[faces[i].t1].U, textures[faces[i].t1].V, 0);

                Vertices[Faces[i].v2] = new SkinnedModelVertex();
                Vertices[Faces[i].v2].v = new vector(vertices[faces[i].v2].X, vertices[faces[i].v2].Y, vertices[faces[i].v2].Z);
                Vertices[Faces[i].v2].n = new vector(normals[faces[i].n2].X, normals[faces[i].n2].Y, normals[faces[i].n2].Z);                
                Vertices[Faces[i].v2].uv = new vector(textures[faces[i].t2].U, textures[faces[i].t2].V, 0);
                Faces[i].uv[1] = new vector(textures[faces[i].t2].U, textures[faces[i].t2].V, 0);

                Vertices[Faces[i].v3] = new SkinnedModelVertex();
                Vertices[Faces[i].v3].v = new vector(vertices[faces[i].v3].X, vertices[faces[i].v3].Y, vertices[faces[i].v3].Z);
                Vertices[Faces[i].v3].n = new vector(normals[faces[i].n3].X, normals[faces[i].n3].Y, normals[faces[i].n3].Z);
                Vertices[Faces[i].v3].uv = new vector(textures[faces[i].t3].U, textures[faces[i].t3].V,0);
                Faces[i].uv[2] = new vector(textures[faces[i].t3].U, textures[faces[i].t3].V, 0);
            }
            // Every face has material 1, so this yields materialIndices[1] = 0 and
            // materialPolyCount[1] = FaceNumber. That is the channel Render uses when
            // useMultiTextureChannels is false.
            int matid = Faces[0].matID;
            int count = 0;
            materialIndices[Faces[0].matID] = 0;
            for (int i = 0; i < FaceNumber; i++)
            {
                if (Faces[i].matID != matid)
                {
                    materialIndices[Faces[i].matID] = i;
                    materialPolyCount[matid] = count;
                    count = 0;
                    matid = Faces[i].matID;
                }
                count++;
            }
            materialPolyCount[matid] = count;
            isLoaded = true;
        }
        /// <summary>
        /// Parses three "v/t/n" corners into zero-based indices: "3/1/2" gives vertex 2, texture 0
        /// and normal 1. Each corner needs both slashes, as in "5//2", or the field lookups throw.
        /// Only the first corner decides whether texture and normal fields are read.
        /// </summary>
        private OBJFace ParseFaceFromObj(string p1, string p2, string p3,string Mat)
        {
            OBJFace aux = default(OBJFace);
            string[] parse2 = p1.Split("/".ToCharArray());
            string[] parse3 = p2.Split("/".ToCharArray());
            string[] parse4 = p3.Split("/".ToCharArray());

            aux.v1 = int.Parse(parse2[0], CultureInfo.InvariantCulture.NumberFormat) - 1;
            aux.v2 = int.Parse(parse3[0], CultureInfo.InvariantCulture.NumberFormat) - 1;
            aux.v3 = int.Parse(parse4[0], CultureInfo.InvariantCulture.NumberFormat) - 1;
            // An empty texture or normal field leaves that index at 0, which then points at the
            // first entry of that list (LoadObj adds a texture coordinate when the file has none).
            if (parse2[1] != "")
            {
                aux.t1 = int.Parse(parse2[1], CultureInfo.InvariantCulture.NumberFormat) - 1;
                aux.t2 = int.Parse(parse3[1], CultureInfo.InvariantCulture.NumberFormat) - 1;
                aux.t3 = int.Parse(parse4[1], CultureInfo.InvariantCulture.NumberFormat) - 1;
            }
            if (parse2[2] != "")
            {
                aux.n1 = int.Parse(parse2[2], CultureInfo.InvariantCulture.NumberFormat) - 1;
                aux.n2 = int.Parse(parse3[2], CultureInfo.InvariantCulture.NumberFormat) - 1;
                aux.n3 = int.Parse(parse4[2], CultureInfo.InvariantCulture.NumberFormat) - 1;
            }
            aux.mat = Mat;
            return aux;
        }
        /// <summary>
        /// Adds to all three vertices the derivatives of position with respect to u (into t) and v
        /// (into b), one axis at a time. For each axis, the edges p2-p1 and p3-p1 are taken as
        /// (dPos, du, dv). Their cross product (A, B, C) is the normal of the plane A*pos + B*u +
        /// C*v = const, so dPos/du = -B/A and dPos/dv = -C/A. Normalizing first leaves these ratios
        /// unchanged. A is the same for every axis and is 0 when the triangle has zero uv area;
        /// then nothing is added. The vertices are shared objects, so the sums reach every face
        /// using them.
        /// </summary>
        private void SetNTB(ref SkinnedModelVertex p1, ref SkinnedModelVertex p2, ref SkinnedModelVertex p3)
        {
            vector solution;

            solution = new vector(p2.v.x - p1.v.x, p2.uv.x - p1.uv.x, p2.uv.y - p1.uv.y).cross
                        (new vector(p3.v.x - p1.v.x, p3.uv.x - p1.uv.x, p3.uv.y - p1.uv.y));
            // Example for x: p1 at x=0 with uv (0,0), p2 at x=2 with uv (1,0), p3 at x=0 with uv
            // (0,1). The edges are (2,1,0) and (0,0,1), their cross product is (1,-2,0), so t.x
            // gains 2 and b.x gains 0.
            if (solution.x != 0)
            {
                solution.normalize();
                p1.t.x += (-solution.y / solution.x);
                p1.b.x += (-solution.z / solution.x);
                p2.t.x += (-solution.y / solution.x);
                p2.b.x += (-solution.z / solution.x);
                p3.t.x += (-solution.y / solution.x);
                p3.b.x += (-solution.z / solution.x);
            }

            solution = new vector(p2.v.y - p1.v.y, p2.uv.x - p1.uv.x, p2.uv.y - p1.uv.y).cross
                        (new vector(p3.v.y - p1.v.y, p3.uv.x - p1.uv.x, p3.uv.y - p1.uv.y));
            if (solution.x != 0)
            {
                solution.normalize();
                p1.t.y += (-solution.y / solution.x);
                p1.b.y += (-solution.z / solution.x);
                p2.t.y += (-solution.y / solution.x);
                p2.b.y += (-solution.z / solution.x);
                p3.t.y += (-solution.y / solution.x);
                p3.b.y += (-solution.z / solution.x);
            }
            solution = new vector(p2.v.z - p1.v.z, p2.uv.x - p1.uv.x, p2.uv.y - p1.uv.y).cross
                        (new vector(p3.v.z - p1.v.z, p3.uv.x - p1.uv.x, p3.uv.y - p1.uv.y));
            if (solution.x != 0)
            {
                solution.normalize();
                p1.t.z += (-solution.y / solution.x);
                p1.b.z += (-solution.z / solution.x);
                p2.t.z += (-solution.y / solution.x);
                p2.b.z += (-solution.z / solution.x);
                p3.t.z += (-solution.y / solution.x);
                p3.b.z += (-solution.z / solution.x);
            }


        }
        public override void CreateVertexBuffer(GraphicsDevice device)
        {
            if (!isLoaded) return;
            // There is one slot per face corner: vertices are unrolled in face order, three per
            // face, and never shared between faces.
            VBO = new VertexBuffer(device, typeof(Vertex), FaceNumber * 3, BufferUsage.WriteOnly);
            Vertex[] data = new Vertex[FaceNumber * 3];
            // Byte offsets: position at 0 spans 16 bytes, since a Vector4 with w = 1 is written
            // there. Then come texture coordinates at 16, normal at 24, tangent at 36, binormal at
            // 48, blend weights at 60 and blend indices at 76. These must agree with the field
            // layout of Vertex, because SetData copies the structs as they are.
            VertexElement[] pd = new VertexElement[] {    
			new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position,0),
			new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate,0),
			new VertexElement(0, 16+sizeof(float)*2, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal,0),
			new VertexElement(0, 16+sizeof(float)*(2+3), VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Tangent,0),
			new VertexElement(0, 16+sizeof(float)*(2+6), VertexElementFormat.Vector3,VertexElementMethod.Default, VertexElementUsage.Binormal,0),
			new VertexElement(0, 16+sizeof(float)*(2+9), VertexElementFormat.Vector4,	VertexElementMethod.Default, VertexElementUsage.BlendWeight,0),
			new VertexElement(0, 16+sizeof(float)*(2+13), VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.BlendIndices,0)
        };
            VBODeclaration = new VertexDeclaration(device, pd);
            int i;
            for (i = 0; i < FaceNumber; i++)
            {
                // Normals, tangents and binormals are cleared because they are rebuilt below as
                // sums over the faces.
                Vertices[Faces[i].v1].n = new vector(0, 0, 0);
                Vertices[Faces[i].v2].n = new vector(0, 0, 0);
                Vertices[Faces[i].v3].n = new vector(0, 0, 0);
                Vertices[Faces[i].v1].t = new vector(0, 0, 0);
                Vertices[Faces[i].v2].t = new vector(0, 0, 0);
                Vertices[Faces[i].v3].t = new vector(0, 0, 0);
                Vertices[Faces[i].v1].b = new vector(0, 0, 0);
                Vertices[Faces[i].v2].b = new vector(0, 0, 0);
                Vertices[Faces[i].v3].b = new vector(0, 0, 0);
            }
            // Accumulates into each face's three vertices the tangent and binormal from SetNTB and
            // the unnormalized face normal e1 x e2. That cross product's length is twice the face
            // area, so larger faces weigh more in a shared vertex normal.
            SkinnedModelVertex t1, t2, t3;
            vector e1, e2;
            for (i = 0; i < FaceNumber; i++)
            {
                t1 = Vertices[Faces[i].v1];
                t2 = Vertices[Faces[i].v2];
                t3 = Vertices[Faces[i].v3];
                SetNTB(ref t1, ref t2, ref t3);
                e1 = new vector(t2.v - t1.v);
                e2 = new vector(t3.v - t1.v);
                t1.n += e1.cross(e2);
                t2.n += e1.cross(e2);
                t3.n += e1.cross(e2);
                Vertices[Faces[i].v1] = t1;
                Vertices[Faces[i].v2] = t2;
                Vertices[Faces[i].v3] = t3;
            }
            // Normalizes the sums. A vertex reached from several faces is normalized repeatedly,
            // which leaves a unit vector unchanged, and a zero sum stays zero.
            for (i = 0; i < FaceNumber; i++)
            {
                Vertices[Faces[i].v1].n.normalize();
                Vertices[Faces[i].v2].n.normalize();
                Vertices[Faces[i].v3].n.normalize();
                Vertices[Faces[i].v1].t.normalize();
                Vertices[Faces[i].v2].t.normalize();
                Vertices[Faces[i].v3].t.normalize();
                Vertices[Faces[i].v1].b.normalize();
                Vertices[Faces[i].v2].b.normalize();
                Vertices[Faces[i].v3].b.normalize();
            }
            // Bounds start at +/-100000 and shrink to the written positions, replacing any bounds
            // read from a binary file. A model lying entirely beyond 100000 on an axis keeps the
            // start value on that side.
            LowerBound.Set(100000, 100000, 100000);
            UpperBound.Set(-100000, -100000, -100000);
            int j;
            for (i = 0; i < FaceNumber; i++)
            {
                int[] aux = new int[3];
                aux[0] = Faces[i].v1;
                aux[1] = Faces[i].v2;
                aux[2] = Faces[i].v3;
                for (j = 0; j < 3; j++)
                {
                    // Texture coordinates come from the face corner, not the vertex, so a vertex
                    // shared by faces can carry different uvs. Bone indices are written as floats.
                    data[3 * i + j].p = new Vector4(Vertices[aux[j]].v.x, Vertices[aux[j]].v.y, Vertices[aux[j]].v.z, 1);
                    data[3 * i + j].uv = new Vector2(Faces[i].uv[j].x, Faces[i].uv[j].y);
                    data[3 * i + j].n = new Vector3(Vertices[aux[j]].n.x, Vertices[aux[j]].n.y, Vertices[aux[j]].n.z);
                    data[3 * i + j].t = new Vector3(Vertices[aux[j]].t.x, Vertices[aux[j]].t.y, Vertices[aux[j]].t.z);
                    data[3 * i + j].b = new Vector3(Vertices[aux[j]].b.x, Vertices[aux[j]].b.y, Vertices[aux[j]].b.z);
                    data[3 * i + j].bones = new Vector4(Vertices[aux[j]].bones[0], Vertices[aux[j]].bones[1], Vertices[aux[j]].bones[2], Vertices[aux[j]].bones[3]);
                    data[3 * i + j].w = new Vector4(Vertices[aux[j]].weights[0], Vertices[aux[j]].weights[1], Vertices[aux[j]].weights[2], Vertices[aux[j]].weights[3]);

                    if (data[3 * i + j].p.X < LowerBound.x) LowerBound.x = data[3 * i + j].p.X;
                    if (data[3 * i + j].p.Y < LowerBound.y) LowerBound.y = data[3 * i + j].p.Y;
                    if (data[3 * i + j].p.Z < LowerBound.z) LowerBound.z = data[3 * i + j].p.Z;

                    if (data[3 * i + j].p.X > UpperBound.x) UpperBound.x = data[3 * i + j].p.X;
                    if (data[3 * i + j].p.Y > UpperBound.y) UpperBound.y = data[3 * i + j].p.Y;
                    if (data[3 * i + j].p.Z > UpperBound.z) UpperBound.z = data[3 * i + j].p.Z;
                }
            }
            VBO.SetData<Vertex>(data);
            // Indices are simply 0, 1, 2, ... because the vertices are unrolled. A short holds at
            // most 32767, which covers models of up to 10922 faces.
            IBO = new IndexBuffer(device, typeof(short), (FaceNumber * 3), BufferUsage.WriteOnly);
            short[] ib = new short[FaceNumber * 3];
            for (int k = 0; k < FaceNumber * 3; k++)
                ib[k] = (short)k;
            IBO.SetData<short>(ib);
        }
		/// <summary>
		/// Binds the declaration, vertex stream and index buffer made by CreateVertexBuffer. The
		/// stride is computed from the declaration, 92 bytes here.
		/// </summary>
		public override void Render(GraphicsDevice device,Effect effect) {
			if (VBO==null) return;
			device.VertexDeclaration=VBODeclaration;
			device.Vertices[0].SetSource(VBO,0,VBODeclaration.GetVertexStrideSize(0));
			device.Indices=IBO;
            if (!useMultiTextureChannels)
            {
                SetTextures(effect, 1);
                device.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                                                        0, 0, FaceNumber * 3, 0, FaceNumber);
            }
            else {
                for (int i = 0; i < maxTextureChannels; i++) {
                    // Example: material 1 starting at face 2 with 3 faces draws 3 triangles from
                    // index 6, over vertices 6 to 14.
                    if (materialPolyCount[i] != 0) {
                        SetTextures(effect,i);
                        // First vertex, start index and vertex count are the face counts times 3,
                        // relying on the material-sorted, unrolled vertex layout.
                        device.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                                                        0, materialIndices[i] * 3, materialPolyCount[i] * 3, materialIndices[i] * 3, materialPolyCount[i]);
                    }
                }
            }
		}
		
		/// <summary>
		/// Binds channel 1, the channel that the OBJ loader's material id and the single-call draw
		/// use.
		/// </summary>
		public override void SetTextures(Effect effect) {
			SetTextures(effect, 1);
		}
        /// <summary>
        /// Binds the four texture kinds for one channel, taking index modulo each array's length:
        /// with 10 slots, index 12 selects slot 2. A negative index or a null effect does nothing.
        /// A null slot is skipped, so the effect keeps the texture bound before. CommitChanges
        /// applies parameter changes made while an effect pass is active.
        /// </summary>
        public void SetTextures(Effect effect,int index)
        {
			if (effect==null) return;
            if (index < 0) return;
            if(colorMap.Length != 0)
                if (colorMap[index % colorMap.Length ]!= null) effect.Parameters["ColorMap"].SetValue(colorMap[index % colorMap.Length]);
            if (normalMap.Length != 0)
                if (normalMap[index % normalMap.Length] != null) effect.Parameters["BumpMap"].SetValue(normalMap[index % normalMap.Length]);
            if (maskMap.Length != 0)
                if (maskMap[index % maskMap.Length] != null) effect.Parameters["MaskMap"].SetValue(maskMap[index % maskMap.Length ]);
            if (cubeMap.Length != 0)
                if (cubeMap[index % cubeMap.Length] != null) effect.Parameters["CubeMap"].SetValue(cubeMap[index % cubeMap.Length]);
            effect.CommitChanges();
		}
		/// <summary>
		/// Three per face, because the buffers and GetVertices unroll every face.
		/// </summary>
		public override int VertexCount { 
            get { return FaceNumber*3; } 
        }
		/// <summary>
		/// Writes the same unrolled layout as CreateVertexBuffer into the caller's array, starting
		/// at index. It then advances index by VertexCount so several models can be packed one
		/// after another, so the array needs room for that many entries. Normals, tangents and
		/// binormals are whatever Vertices holds at the time; for OBJ models the tangents are zero
		/// until CreateVertexBuffer has run.
		/// </summary>
		public override void GetVertices(ref Vertex[] vertices,ref int index) {
			for (int i=0;i<FaceNumber;i++) {
				int[] aux=new int[3];
				aux[0]=Faces[i].v1;
				aux[1]=Faces[i].v2;
				aux[2]=Faces[i].v3;
				for (int j=0;j<3;j++) {
                    vertices[3 * i + j + index].p = new Vector4(Vertices[aux[j]].v.x, Vertices[aux[j]].v.y, Vertices[aux[j]].v.z, 1);
                    vertices[3 * i + j + index].uv = new Vector2(Faces[i].uv[j].x, Faces[i].uv[j].y);
                    vertices[3 * i + j + index].n = new Vector3(Vertices[aux[j]].n.x, Vertices[aux[j]].n.y, Vertices[aux[j]].n.z);
                    vertices[3 * i + j + index].t = new Vector3(Vertices[aux[j]].t.x, Vertices[aux[j]].t.y, Vertices[aux[j]].t.z);
                    vertices[3 * i + j + index].b = new Vector3(Vertices[aux[j]].b.x, Vertices[aux[j]].b.y, Vertices[aux[j]].b.z);
				    vertices[3*i+j + index].bones=new Vector4(Vertices[aux[j]].bones[0],Vertices[aux[j]].bones[1],
												Vertices[aux[j]].bones[2],Vertices[aux[j]].bones[3]);
				    vertices[3*i+j + index].w=new Vector4(Vertices[aux[j]].weights[0],Vertices[aux[j]].weights[1],
												Vertices[aux[j]].weights[2],Vertices[aux[j]].weights[3]);
                }
			}
            index = index + FaceNumber * 3;
		}
        /// <summary>
        /// Null until CreateVertexBuffer has run on a loaded model.
        /// </summary>
        public override VertexBuffer VertexBuffer
        {
			get { return VBO; }
		}
		public override IndexBuffer IndexBuffer { 
            get { return IBO; }
        }
		public override VertexDeclaration VertexDeclaration { 
            get { return VBODeclaration; }
        }
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>
    /// The engine library's model jobs (issue 9): FBX models and takes, the binary triangle cache,
    /// the content readers and the older mesh formats, judged by what they hand to the device and
    /// the effect.
    /// </summary>
    public class ModelTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "models-" + Guid.NewGuid().ToString("N"));
        private readonly GraphicsDevice device = new GraphicsDevice(1280, 720);
        private readonly Effect effect;

        public ModelTests()
        {
            Directory.CreateDirectory(folder);
            effect = TestGame.NewEffect(device);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // ---- FBX models ----

        [Fact]
        public void FbxModelUploadsItsSkinnedTrianglesAndPosesItsBones()
        {
            ArticulatedModel model = FBXParser.Parse(WriteSkinnedFbx(""), true);

            // Bones are indexed by sorted name, whatever the file's order; tail hangs off root.
            Assert.Equal(new[] { "root", "tail" }, model.Bones.Select(b => b.Name));
            Assert.Same(model.Bones[0], model.Bones[1].Parent);

            // The quad is two triangles, three vertices each. A corner is moved by the mesh's
            // Lcl Translation and turned from Z-up to Y-up, (x, y, z) to (x, z, -y); V is flipped.
            model.Init(device);
            model.Render(device, effect, null);
            Vertex[] vertices = new Vertex[6];
            device.Vertices[0].VertexBuffer.GetData(vertices);
            Assert.Equal(Marshal.SizeOf(typeof(Vertex)), device.Vertices[0].VertexStride);
            Assert.Equal(new Vector4(4, 2, -4, 1), vertices[2].p);
            Assert.Equal(new Vector3(0, 1, 0), vertices[2].n);
            Assert.Equal(new Vector2(1, -1), vertices[2].uv);
            // Vertex 2 is weighted 0.6 by root (0), whose cluster holds it alone, and 0.4 by tail
            // (1); vertex 3 is tail's alone.
            Assert.Equal(new Vector4(0, 1, 0, 0), vertices[2].bones);
            Assert.Equal(new Vector4(0.6f, 0.4f, 0, 0), vertices[2].w);
            Assert.Equal(new Vector4(1, 0, 0, 0), vertices[5].bones);
            Assert.Equal(new Vector4(1, 0, 0, 0), vertices[5].w);

            // A copied skeleton: root moves 2 up (Z in the file's frame), and tail turns a
            // quarter about the file's Z through its own bind point (0, 3, 0), carried by root.
            List<ArticulatedBone> bones = model.CopyBones();
            bones[0].Set(Matrix.CreateTranslation(0, 0, 2));
            bones[1].Set(Matrix.CreateRotationZ(MathHelper.PiOver2));
            model.SetBones(effect, null, bones);
            Matrix[] pose = BoneMatrix();
            Assert.Equal(24, pose.Length);
            TestGame.AssertNear(new Vector3(0, 2, 0), pose[0].Translation);
            TestGame.AssertNear(new Vector3(0, 5, -1), Vector3.Transform(new Vector3(1, 3, 0), pose[1]));
            Assert.Equal(Matrix.Identity, pose[2]);
            // The model's own bones did not move with the copies.
            model.SetBones(effect);
            Assert.Equal(Matrix.Identity, BoneMatrix()[1]);
            // Markers show the pose last uploaded, and the next upload still takes a new pose.
            model.Bones[0].Set(Matrix.CreateTranslation(0, 0, 2));
            model.SetBones(effect);
            TestGame.AssertNear(new Vector3(0, 2, 0), model.Markers[0].Translation);
            model.Bones[0].Set(Matrix.CreateTranslation(0, 0, 7));
            model.SetBones(effect);
            TestGame.AssertNear(new Vector3(0, 7, 0), BoneMatrix()[0].Translation);

            // A mesh scaled and turned in its own frame is scaled first, as bones are: corner
            // (4, 0, 0), doubled along X and turned a quarter about Z, is at (0, 8, 2), then Y-up.
            ArticulatedModel turned = FBXParser.Parse(WriteSkinnedFbx("",
                "\t\t\tProperty: \"Lcl Rotation\", \"Lcl Rotation\", \"A+\",0,0,90\n\t\t\tProperty: \"Lcl Scaling\", \"Lcl Scaling\", \"A+\",2,1,1\n"), true);
            TestGame.AssertNear(new Vector3(0, 2, -8), turned.Triangles[0].p[1]);
        }

        // ---- FBX animation ----

        [Fact]
        public void FbxTakePosesTheBonesOverTime()
        {
            // root's take moves it 30 along the file's Z over 30 frames (Y in the game's frame).
            string file = WriteSkinnedFbx(
                "Takes:  {\n\tCurrent: \"Take 001\"\n\tTake: \"Take 001\" {\n\t\tReferenceTime: 0,46186158000\n" +
                "\t\tModel: \"Model::root\" {\n\t\t\tChannel: \"Transform\" {\n\t\t\t\tChannel: \"T\" {\n" +
                "\t\t\t\t\tChannel: \"Z\" {\n\t\t\t\t\t\tDefault: 0\n\t\t\t\t\t\tKey: 0,0,L,46186158000,30,L\n" +
                "\t\t\t\t\t\tColor: 1,1,1\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n");
            ArticulatedModel model = FBXParser.Parse(file, true);
            Animation walk = FBXParser.ParseAnimation(file, true, model.Animations["zero"]);
            Assert.Equal(30, walk.Length);

            // Handed to a copied skeleton: the model has no "default" take of its own, yet the
            // take given poses the bones. Frame 15 holds 16 steps (frame 0 already carries one);
            // tail, with no keys, follows root.
            List<ArticulatedBone> bones = model.CopyBones();
            walk.Update(0.5f);
            model.SetBones(effect, walk, bones);
            TestGame.AssertNear(new Vector3(0, 16, 0), BoneMatrix()[0].Translation);
            TestGame.AssertNear(new Vector3(0, 16, 0), BoneMatrix()[1].Translation);

            // As the model's own take, Update moves it on: 0.75 s is half way from frame 22 to 23.
            model.AddAnimation("default", walk);
            model.Update(0.25f);
            model.SetBones(effect);
            TestGame.AssertNear(new Vector3(0, 23.5f, 0), BoneMatrix()[0].Translation);
        }

        // ---- Binary triangle cache ----

        [Fact]
        public void TriangleCacheRoundTripsAndTheModelReadBackPoses()
        {
            Triangle triangle = SampleTriangle();
            string file = Path.Combine(folder, "floor.atm");
            new ArticulatedModel(new List<Triangle> { triangle }, new List<ArticulatedBone> { new ArticulatedBone("root", Matrix.Identity) }).Save(file);

            ArticulatedModel model = new ArticulatedModel(file);

            AssertSameTriangle(triangle, Assert.Single(model.Triangles));
            // Only triangles are cached: the model read back has no bones, yet it still poses
            // (24 identity matrices), copies and lists its markers.
            model.SetBones(effect);
            Assert.Equal(24, BoneMatrix().Length);
            Assert.All(BoneMatrix(), m => Assert.Equal(Matrix.Identity, m));
            Assert.Empty(model.CopyBones());
            Assert.Empty(model.Markers);
        }

        // ---- Content readers ----

        [Fact]
        public void ContentReaderBuildsTheModelItsBonesAndTriangles()
        {
            // Bone count, bones (name, parent name, bind pose), triangle count, triangles (per
            // corner: position, normal, tangent, binormal, uv, four bone and weight pairs; then
            // the face normal and plane offset). The child comes before its parent.
            Triangle triangle = SampleTriangle();
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(2);
            WriteBone(writer, "tail", "root", Matrix.Identity);
            WriteBone(writer, "root", "", Matrix.CreateTranslation(1, 2, 3));
            writer.Write(1);
            for (int i = 0; i < 3; i++)
            {
                foreach (Vector3 v in new[] { triangle.p[i], triangle.pn[i], triangle.pt[i], triangle.pb[i] })
                    WriteVector(writer, v);
                writer.Write(triangle.uv[i].X);
                writer.Write(triangle.uv[i].Y);
                for (int j = 0; j < 4; j++)
                {
                    writer.Write(triangle.bones[i, j]);
                    writer.Write((decimal)triangle.weights[i, j]);
                }
            }
            WriteVector(writer, triangle.n);
            writer.Write((decimal)-Vector3.Dot(triangle.n, triangle.p[0]));
            stream.Position = 0;
            ContentReader reader = (ContentReader)Activator.CreateInstance(typeof(ContentReader),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { stream }, null);

            ArticulatedModel model = reader.ReadObject<ArticulatedModel>();

            Triangle read = Assert.Single(model.Triangles);
            AssertSameTriangle(triangle, read);
            // The plane offset is read too: the floor at y = 1 is 4 below a point at y = 5.
            Assert.Equal(4, read.IntersectPlane(new Vector3(0, 5, 0), Vector3.Down), 4);
            Assert.Equal(new[] { "tail", "root" }, model.Bones.Select(b => b.Name));
            Assert.Same(model.Bones[1], model.Bones[0].Parent);
            Assert.Null(model.Bones[1].Parent);
            // root turns a quarter about Y through its bind point (1, 2, 3), and tail goes with it.
            model.Bones[1].Set(Matrix.CreateRotationY(MathHelper.PiOver2));
            model.SetBones(effect);
            TestGame.AssertNear(new Vector3(1, 2, 2), Vector3.Transform(new Vector3(2, 2, 3), BoneMatrix()[0]));
        }

        // ---- Older mesh formats ----

        [Fact]
        public void OlderMeshFormatsCollideMorphAndAnimate()
        {
            // OBJ (Y-up file turned to (x, -z, y)): a quad at file z = -3, split into two
            // triangles, is hit 3 above the origin on either half.
            string obj = Path.Combine(folder, "ceiling.obj");
            File.WriteAllText(obj, "v -5 -5 -3\nv 5 -5 -3\nv 5 5 -3\nv -5 5 -3\nvt 0 0\nvn 0 0 -1\nf 1/1/1 2/1/1 3/1/1 4/1/1\n");
            CollisionModel ceiling = new CollisionModel(obj, 1);
            float distance, other;
            Triangle hit, otherHit;
            Assert.True(ceiling.GetIntersect(new Vector3(2, 0, -2), Vector3.Up, out distance, out hit));
            Assert.True(ceiling.GetIntersect(new Vector3(-2, 0, 2), Vector3.Up, out other, out otherHit));
            Assert.Equal(3, distance, 4);
            Assert.Equal(3, other, 4);
            Assert.NotSame(hit, otherHit);
            // Without texture coordinates, a triangle line that ends in a space is one triangle.
            File.WriteAllText(obj, "v -5 -5 -3\nv 5 -5 -3\nv 5 5 -3\nvn 0 0 -1\nf 1//1 2//1 3//1 \n");
            Assert.True(new CollisionModel(obj, 1).GetIntersect(new Vector3(2, 0, -2), Vector3.Up, out distance, out hit));
            Assert.Equal(3, distance, 4);

            // Binary format, morphed: channel 17 wraps to 1 and holds target minus base per corner;
            // its weight goes to the shader, and every stream is let go after the draw.
            Vector3 a = new Vector3(-19, -19, 0), b = new Vector3(19, -19, 0), c = new Vector3(0, 19, 0);
            MorphSkinnedModel morph = new MorphSkinnedModel(WriteSkinnedModel(Path.Combine(folder, "base.mdl"), a, b, c));
            morph.CreateVertexBuffer(device);
            // The file's tangent and binormal (+Z) are rebuilt from the uv, as normals are.
            Vertex[] corners = new Vertex[3];
            morph.VertexBuffer.GetData(corners);
            TestGame.AssertNear(Vector3.Right, corners[0].t);
            TestGame.AssertNear(Vector3.Up, corners[0].b);
            morph.SetMorphChannel(device, new SkinnedModel(WriteSkinnedModel(Path.Combine(folder, "morphed.mdl"), a, b + new Vector3(0, 0, 2), c)), 17);
            morph.SetMorphValue(17, 0.5f);
            morph.Render(device, effect);
            Assert.Equal(new[] { 0.5f, 0, 0, 0 }, (float[])TestGame.Parameter(effect, "Morph"));
            MorphVertex[] deltas = new MorphVertex[3];
            ((VertexBuffer[])TestGame.Field(morph, "MorphChannels"))[1].GetData(deltas);
            Assert.Equal(new[] { Vector4.Zero, new Vector4(0, 0, 2, 0), Vector4.Zero }, deltas.Select(d => d.v));
            for (int stream = 0; stream <= 4; stream++)
                Assert.Null(device.Vertices[stream].VertexBuffer);

            // Bone animation: bone 0 goes from rest to 2 down Z in one frame. Half a frame in, the
            // shader gets it half way, and the swept sphere meets the posed triangle there,
            // moving at 2 units a frame.
            BoneAnimation sink = new BoneAnimation(WriteBoneAnimation(Matrix.Identity, Matrix.CreateTranslation(0, 0, -2)));
            float time = 0.5f / sink.fps;
            sink.ApplytoShader(effect, time);
            Assert.Equal(24, BoneMatrix().Length);
            TestGame.AssertNear(new Vector3(0, 0, -1), BoneMatrix()[0].Translation);
            AnimatedCollisionModel plate = new AnimatedCollisionModel(WriteSkinnedModel(Path.Combine(folder, "plate.mdl"), a, b, c));
            Vector3 velocity;
            Assert.True(plate.GetSphereIntersect(sink, time, new Vector3(0, 0, 5), Vector3.Forward, 1, out distance, out hit, out velocity));
            Assert.Equal(6, distance, 3);
            TestGame.AssertNear(new Vector3(0, 0, -2 * sink.fps), velocity);
            // A time before the start wraps into the cycle as the shader's does: two frames
            // earlier is the same pose.
            Assert.True(plate.GetSphereIntersect(sink, time - 2 / sink.fps, new Vector3(0, 0, 5), Vector3.Forward, 1, out distance, out hit, out velocity));
            Assert.Equal(6, distance, 3);
            TestGame.AssertNear(new Vector3(0, 0, -2 * sink.fps), velocity);
        }

        // ---- Helpers ----

        private Matrix[] BoneMatrix()
        {
            return (Matrix[])TestGame.Parameter(effect, "BoneMatrix");
        }

        /// <summary>A floor triangle at y = 1 with every per-corner field set apart.</summary>
        private static Triangle SampleTriangle()
        {
            Triangle triangle = new Triangle(new Vector3(0, 1, 0), new Vector3(0, 1, 1), new Vector3(1, 1, 0));
            triangle.pt[1] = Vector3.Right;
            triangle.pb[1] = Vector3.Backward;
            triangle.uv[2] = new Vector2(0.25f, 0.75f);
            triangle.bones[2, 1] = 5;
            triangle.weights[2, 0] = 0.75f;
            triangle.weights[2, 1] = 0.25f;
            return triangle;
        }

        private static void AssertSameTriangle(Triangle expected, Triangle actual)
        {
            Assert.Equal(expected.n, actual.n);
            Assert.Equal(expected.p, actual.p);
            Assert.Equal(expected.pn, actual.pn);
            Assert.Equal(expected.pt, actual.pt);
            Assert.Equal(expected.pb, actual.pb);
            Assert.Equal(expected.uv, actual.uv);
            Assert.Equal(expected.bones, actual.bones);
            Assert.Equal(expected.weights, actual.weights);
        }

        private static void WriteVector(BinaryWriter writer, Vector3 v)
        {
            writer.Write(v.X);
            writer.Write(v.Y);
            writer.Write(v.Z);
        }

        private static void WriteMatrix(BinaryWriter writer, Matrix m)
        {
            foreach (float f in new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                                        m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 })
                writer.Write(f);
        }

        private static void WriteBone(BinaryWriter writer, string name, string parent, Matrix bind)
        {
            writer.Write(name);
            writer.Write(parent);
            WriteMatrix(writer, bind);
        }

        /// <summary>
        /// An FBX 6.1 text file: a 4 x 4 quad mesh "body" (Lcl Translation 0,0,2, then the mesh
        /// properties given) skinned by two clusters listed out of name order, "tail" (child of
        /// "root", bound at 0,0,3) on vertices 2 and 3, and "root" on vertices 0 to 2; then the
        /// takes given.
        /// </summary>
        private string WriteSkinnedFbx(string takes, string meshProperties = "")
        {
            Func<string, string> limb = name =>
                "\tModel: \"Model::" + name + "\", \"LimbNode\" {\n\t\tProperties60:  {\n\t\t}\n\t}\n";
            Func<string, string, string, string, string> cluster = (name, indexes, weights, at) =>
                "\tDeformer: \"SubDeformer::Cluster " + name + "\", \"Cluster\" {\n\t\tIndexes: " + indexes +
                "\n\t\tWeights: " + weights + "\n\t\tTransform: 1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1\n" +
                "\t\tTransformLink: 1,0,0,0,0,1,0,0,0,0,1,0," + at + ",1\n\t}\n";
            string file = Path.Combine(folder, "skinned.fbx");
            File.WriteAllText(file,
                "; FBX 6.1.0 project file\nFBXHeaderExtension:  {\n\tFBXHeaderVersion: 1003\n\tFBXVersion: 6100\n}\n" +
                "Objects:  {\n\tModel: \"Model::body\", \"Mesh\" {\n\t\tProperties60:  {\n" +
                "\t\t\tProperty: \"Lcl Translation\", \"Lcl Translation\", \"A+\",0,0,2\n" + meshProperties + "\t\t}\n" +
                "\t\tVertices: 0,0,0,4,0,0,4,4,0,0,4,0\n\t\tPolygonVertexIndex: 0,1,-3,0,2,-4\n" +
                "\t\tLayerElementNormal: 0 {\n\t\t\tNormals: 0,0,1,0,0,1,0,0,1,0,0,1\n\t\t}\n" +
                "\t\tLayerElementUV: 0 {\n\t\t\tUV: 0,0,1,0,1,1,0,1\n\t\t}\n\t}\n" +
                limb("root") + limb("tail") +
                "\tDeformer: \"Deformer::Skin body\", \"Skin\" {\n\t\tVersion: 101\n\t}\n" +
                cluster("tail", "0,1,2,3", "1,1,0.4,1", "0,0,3") + cluster("root", "2", "0.6", "0,0,0") +
                "}\nConnections:  {\n" +
                "\tConnect: \"OO\", \"Model::tail\", \"Model::root\"\n" +
                "\tConnect: \"OO\", \"Deformer::Skin body\", \"Model::body\"\n" +
                "\tConnect: \"OO\", \"SubDeformer::Cluster tail\", \"Deformer::Skin body\"\n" +
                "\tConnect: \"OO\", \"SubDeformer::Cluster root\", \"Deformer::Skin body\"\n" +
                "\tConnect: \"OO\", \"Model::tail\", \"SubDeformer::Cluster tail\"\n" +
                "\tConnect: \"OO\", \"Model::root\", \"SubDeformer::Cluster root\"\n}\n" + takes);
            return file;
        }

        /// <summary>
        /// A binary skinned model (bounds, face and vertex counts, faces, vertices) of one
        /// material-1 triangle whose corners follow bone 0 with full weight, with u and v along x
        /// and y and a stored tangent and binormal of +Z.
        /// </summary>
        internal static string WriteSkinnedModel(string file, params Vector3[] corners)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                WriteVector(writer, new Vector3(-20));
                WriteVector(writer, new Vector3(20));
                writer.Write(1);
                writer.Write(3);
                writer.Write(0); writer.Write(1); writer.Write(2);
                for (int i = 0; i < 3; i++) WriteVector(writer, Vector3.Zero);
                writer.Write(1);
                foreach (Vector3 corner in corners)
                {
                    WriteVector(writer, corner);
                    foreach (Vector3 v in new[] { Vector3.Zero, corner, Vector3.Backward, Vector3.Backward })
                        WriteVector(writer, v);
                    writer.Write(1f); writer.Write(0f); writer.Write(0f); writer.Write(0f);
                    for (int i = 0; i < 4; i++) writer.Write(0);
                }
            }
            return file;
        }

        /// <summary>A bone animation of one bone: frame count, bone count, bind pose, frames.</summary>
        private string WriteBoneAnimation(params Matrix[] frames)
        {
            string file = Path.Combine(folder, "sink.anim");
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(frames.Length);
                writer.Write(1);
                foreach (Matrix frame in new[] { Matrix.Identity }.Concat(frames))
                {
                    writer.Write(1);
                    WriteMatrix(writer, frame);
                }
            }
            return file;
        }
    }
}

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public enum MusicChannel
    {
        Melody, Bass, Beat
    }

    public enum CollisionEventType
    {
        Solid, MovingSolid, Elastic
    }

    public enum CollisionDepth
    {
        Sphere, Box, Triangles, Custom,
        None = Sphere, Primary = Custom
    }

    public enum GameScreenState
    {
        None, MainMenu, PlayerSelect, FirstCutScene, IntroCutScene, SuccessCutScene, FailedCutScene, MissionSelect, InGameMenu, Game, Demo, SinglePlayer, SinglePlayerHard,
        MultiPlayer, MultiplayerCoop, GameOver, ModelTool, LevelTool, Quit,
        NoChange = None, MAIN = None, Difficulty = PlayerSelect, PlayerLoad = PlayerSelect,
        Load = Game, Main = Game, Quiting = Quit, Exit = Quit, MAIN_MENU = MainMenu
    }

    public enum EntityListRenderMode
    {
        Unique, Blob, Instanced
    }    

    public enum EntityRenderStyle
    {
        Normal, Transparent, Outer, None
    }

    public enum EnvironmentalZoneType
    {
        Plane, Box, Sphere
    }

    public enum ParticleEmitter
    {
        Point, Sphere, Circle, Square, Line, Spray,
        Explosion = Sphere, Exploder = Sphere, BurstSphere = Sphere, PointToSphere = Sphere,
        PointToSphereAdditive = Sphere, SphereGrow = Sphere, Fireball = Sphere, FireballSpawn = Sphere,
        SPHERE = Sphere, RadialBurst = Sphere,
        Evaporating = Spray, Fire = Spray, Cone = Spray, BurstBox = Spray, BasicFlame = Spray, Backfire = Spray,
        BasicCircle = Circle, BasicRing = Circle, Halo = Circle
    }

    public enum ParticleVolumeShape
    {
        Sphere, Shell, Cube, Galaxy, Strange
    }

    public enum RestraintType
    {
        Directional
    }

    public enum EyeSelection3D
    {
        /// <summary>
        /// Center means no eye offset.
        /// </summary>
        Center, //Doesnt Mean a thing in non-3D
        Left,
        Right,
    }

    #region Rendering Vertices

    /// <summary>
    /// Field order and types set the memory layout, so reordering them changes any vertex
    /// declaration built to match.
    /// </summary>
    public struct Vertex
    {
        public Vector4 p;//position
        public Vector2 uv;//texture
        public Vector3 n;//normal
        public Vector3 t;//tangent
        public Vector3 b;//binormal
        public Vector4 w;//weight colors
        public Vector4 bones;//bone references
    }

    public struct ParticleVertex
    {
        public Vector4 p;//position
        public Vector2 uv;//texture
        public Vector4 color;//color
        public Vector3 momentum;
        public Vector3 acceleration;
        public Vector3 lts;//lifetime scalar
    }

    public struct ParticleVolumeVertex
    {
        public Vector4 p;//position
        public Vector4 uv;//texture
        public Vector4 color;//color
    }

    public struct VelocityDustVertex
    {
        public Vector4 p;//position
        public Vector4 color;//color
    }

    public struct OBJVertex
    {
        public float X;
        public float Y;
        public float Z;
    }

    public struct OBJNormal
    {
        public float X;
        public float Y;
        public float Z;
    }

    public struct OBJTexture
    {
        public float U;
        public float V;
    }

    public struct OBJFace
    {
        public String mat;
        public int v1;
        public int v2;
        public int v3;
        public int n1;
        public int n2;
        public int n3;
        public int t1;
        public int t2;
        public int t3;
    }

    public struct BlobId
    {
        public float id;
    }

    public struct MorphVertex
    {
        public Vector4 v;
        public Vector3 n;
    }

    public struct DynamicParticleVertex
    {
        public Vector4 p;//position
        public Vector4 uv;//texture
        public Vector4 color;//color
        public Vector4 p1;//position 1
        public Vector4 p2;//position 2
        public Vector4 p3;//position 3
        /// <summary>
        /// Named as a lifetime scalar, like lts above.
        /// </summary>
        public Vector4 ltsr;//lifetime scalar
    }

    public struct FlowDynamicParticleVertex
    {
        public Vector2 p;//position
        public Vector4 uv;//texture
        public Vector4 color;//color
        public Vector2 sr;//lifetime scalar & random number
    }

    /// <summary>
    /// Four rows of a world matrix packed as Vector4 fields.
    /// </summary>
    public struct MatrixWorld
    {
        public Vector4 right;
        public Vector4 up;
        public Vector4 forward;
        public Vector4 row4;
    }

    #endregion Rendering Vertices


    #region Interfaces

    public interface ICamera
    {
        void SetCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter);
        void SetCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter);

        void SetSkyBoxCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter);
        void SetSkyBoxCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter);

        Matrix Projection { get; }
        Matrix View { get; }
        Matrix ViewProjection { get; }
        CameraSettings Settings { get; set; }
        bool Is3D { get; set; }
        EyeSelection3D EyeSelection { get; set; }
        float EyeHalfDistance { get; set; }
        float FocusDistance { get; set; }
        ILocatable Target { get; set; }
    }

    public interface ICollidable
    {
        void UpdateCollisionVolumes(int queryID);
        CollisionDepth BroadPhaseDepth { get; set; }
        BoundingSphere BoundingSphere { get; }
        BoundingBox BoundingBox { get; }

        /// <summary>
        /// Test this collision entity against a ray.
        /// </summary>
        /// <param name="ray">The ray</param>
        /// <param name="range">The max distance for test(ray length)</param>
        /// <param name="distance">Output value for distance to intersect</param>
        /// <returns>true = intersect; false = no intersect</returns>
        bool TestRay(Ray ray, float range, out float distance);


        /// <summary>
        /// Defines resolution of narrow-phase collision detection.
        /// </summary>
        CollisionDepth NarrowPhaseDepth { get; set; }

        /// <summary>
        /// Triangles comprising this collision entity.
        /// </summary>
        List<Triangle> Triangles { get; }

        /// <summary>
        /// Gets a collection of entity triangles intersecting the occupied space of the sphere.
        /// </summary>
        /// <param name="sphere">A sphere whose occupied space is used to determine collisions.</param>
        /// <returns>A collection of entity triangles intersecting the sphere.</returns>
        List<Triangle> GetTriangles(BoundingSphere sphere);

        /// <summary>
        /// Returns the hit distance along the ray within range and outputs the triangle that was
        /// hit.
        /// </summary>
        float GetTriangle(Ray ray, float range, out Triangle triangle);

        /// <summary>
        /// Gets a collection of entity triangles intersecting the occupied space of the box.
        /// </summary>
        /// <param name="box">A box whose occupied space is used to determine collisions.</param>
        /// <returns>A collection of entity triangles intersecting the box.</returns>
        List<Triangle> GetTriangles(BoundingBox box);

        /// <summary>
        /// Gets a collection of contact points from entities triangles that intersect the occupied space of this sphere.
        /// </summary>
        /// <param name="sphere">The sphere whose occupied space is used to determine collisions.</param>
        /// <returns>A collection of contact points from triangles intersecting the sphere.</returns>
        List<ContactPoint> Collide(BoundingSphere sphere);

        /// <summary>
        /// Like GetTriangle, but outputs a contact point for the hit.
        /// </summary>
        float Collide(Ray ray, float range, out ContactPoint contactPoint);
    }

    public interface IPhysical : ILocatable
    {
        void Update(float time);      
        
        //scalars
        float Mass { get; set; }
        /// <summary>
        /// The inverse values are stored on their own, so an implementer keeps them consistent with
        /// Mass and Moment.
        /// </summary>
        float InverseMass { get; set; }
        Vector3 Moment { get; set; }
        Vector3 InverseMoment { get; set; }

        Vector3 Velocity { get; set; }
        Vector3 AngularVelocity { get; set; }

        Vector3 Acceleration { get; }
        Vector3 AngularAcceleration { get; }
        Vector3 Force { get; }
        Vector3 Torque { get; }
        
        void ApplyForce(Vector3 force);
        void ApplyTorque(Vector3 torque);
        void ApplyForce(Vector3 force, Vector3 point);
        void ApplyAcceleration(Vector3 acceleration);
    }

    public interface ILocatable
    {
        Vector3 Position { get; set; }
        Matrix Orientation { get; set; }
        Vector3 Scale { get; set; }
        float Radius { get; set; }
        Matrix WorldTransformation { get; }
    }

    public interface IControlable
    {
        RalmeVel PlayerInput { get; set; }
        void ProcessInput(Matrix view);
    }

    /// <summary>
    /// Sensors carry ray queries whose hits name the body they struck via Who.
    /// </summary>
    public interface IRigidBody : IPhysical, ILocatable, ICollidable
    {
        bool IsStatic { get; set; }
        bool IsImmaterial { get; set; }
        List<Sensor> Sensors { get;  }
        List<ContactPoint> ContactPoints { get;  }
        List<IRigidBody> Bodies { get;  }
    }

    public interface IEntity : IRigidBody, IPhysical, ILocatable, ICollidable
    {
        void CauseDamage(IEntity target);
        void ReceiveDamage(IEntity source, float amount);
        void AI(List<IEntity> entities);
        List<IEntity> Spawn();
        
        float GetThreat(Vector3 position);
        void ReportDeath(IEntity who, float value);
        IEntity Parent { get; set; }
        bool IsDead { get; }
    }

    public interface IRenderable
    {
        void Init(GraphicsDevice device);
        void Update(float time);
        void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum);

        Vector3 Min { get; }
        Vector3 Max { get; }

        bool IsInitialized { get; }
        List<Matrix> Markers { get; }
        float Flash { get; }             
    }

    #endregion
}

#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion
namespace ZalteRo
{
    /// <summary>
    /// Camera that follows a target and renders the faces of a cube map
    /// with a 90 degree field of view and a square screen ratio.
    /// </summary>
    public class CubeMapCamera : ICamera, ILocatable
    {
        /// <summary>
        /// May be null; Position, Orientation and Radius then fall back to defaults instead of
        /// throwing.
        /// </summary>
        private ILocatable target;
        private CameraSettings settings;
        private Matrix projection = Matrix.Identity;
        private Matrix view = Matrix.Identity;

        #region Constructors
        /// <summary>
        /// Camera constructor.
        /// </summary>
        /// <param name="target">The target the Camera is associated with.</param>
        public CubeMapCamera(ILocatable target, CameraSettings settings)
        {
            this.target = target;
            this.settings = settings;

            // The settings object is shared with the caller, so forcing a 90 degree field of view
            // here also changes it for anyone else holding it; each cube face then covers exactly
            // a quarter turn.
            this.settings.FoV = MathHelper.PiOver2;
            // A square ratio keeps each face's image matching the square cube map face; any other
            // ratio would stretch the faces so their edges no longer meet.
            this.settings.ScreenRatio = 1.0f;
        }
        #endregion

        #region Matrix Modification
        /// <summary>
        /// Updates the matrices associated with this camera
        /// </summary>
        /// <param name="skybox">Determines whether the view in use is for a skybox</param>
        private void UpdateMatrices(bool skybox)
        {
            UpdateProjection();
            UpdateView(skybox);
        }

        /// <summary>
        /// Same as the single-argument form, but the view looks along a fixed cube face axis rather
        /// than the target's orientation.
        /// </summary>
        private void UpdateMatrices(bool skybox, CubeMapFace cubeMapFace)
        {
            UpdateProjection();
            UpdateView(skybox, cubeMapFace);
        }

        /// <summary>
        /// Update the projection matrix based on our current settings
        /// </summary>
        private void UpdateProjection()
        {
            projection = Matrix.CreatePerspectiveFieldOfView(settings.FoV,
                settings.ScreenRatio, settings.Near, settings.Far);
        }

        /// <summary>
        /// Updates the view matrix based on the current configuration
        /// </summary>
        /// <param name="skybox">Makes changes to the view based on if a skybox is being viewed</param>
        private void UpdateView(bool skybox)
        {
            // Target never returns null, because it substitutes a new Location, so this check
            // always passes and view is always rebuilt.
            if (null != this.Target)
            {
                if (skybox == true)
                {
                    // With the eye at the origin the view has no translation, so a skybox stays
                    // centred on the viewer however far the target moves.
                    view = Matrix.CreateLookAt(Vector3.Zero, this.Orientation.Backward, this.Orientation.Up);
                }
                else
                {
                    // The camera looks along the target's Backward axis rather than Forward, so
                    // the target's orientation must follow that convention.
                    view = Matrix.CreateLookAt(this.Position, this.Position + this.Orientation.Backward, this.Orientation.Up);
                }
            }
        }

        private void UpdateView(bool skybox, CubeMapFace cubeMapFace)
        {
            // These defaults only survive if cubeMapFace is outside the six listed values.
            Vector3 direction = Vector3.Backward;
            Vector3 up = Vector3.Up;

            switch (cubeMapFace)
            {
                // The face pairs are mirrored: NegativeX looks along +X and PositiveX along -X,
                // and likewise for Z. Changing one pair without the other flips those faces in the
                // cube map.
                case CubeMapFace.NegativeX:
                    direction = Vector3.Right;
                    up = Vector3.Up;
                    break;
                case CubeMapFace.NegativeY:
                    // Looking straight up or down, an Up vector would be parallel to the view
                    // direction and CreateLookAt would have no valid basis, so the Y faces use a Z
                    // axis as up.
                    direction = Vector3.Down;
                    up = Vector3.Backward;
                    break;
                case CubeMapFace.NegativeZ:
                    direction = Vector3.Forward;
                    up = Vector3.Up;
                    break;
                case CubeMapFace.PositiveX:
                    direction = Vector3.Left;
                    up = Vector3.Up;
                    break;
                case CubeMapFace.PositiveY:
                    direction = Vector3.Up;
                    up = Vector3.Forward;
                    break;
                case CubeMapFace.PositiveZ:
                    direction = Vector3.Backward;
                    up = Vector3.Up;
                    break;
            }

            if (null != this.Target)
            {
                if (skybox == true)
                {
                    // Skybox faces are rendered from the origin so only rotation affects the
                    // sampled direction.
                    view = Matrix.CreateLookAt(Vector3.Zero, direction, up);
                }
                else
                {
                    view = Matrix.CreateLookAt(this.Position, this.Position + direction, up);
                }                
            }
        }
        #endregion

        #region ILocatable Interface
        /// <summary>
        /// Up vector.
        /// </summary>
        public Vector3 Up
        {
            get { return this.Orientation.Up; }
        }

        /// <summary>
        /// Camera position.
        /// </summary>
        public Vector3 Position
        {
            get 
            {
                if (this.target != null)
                    return this.target.Position; 
                else
                    return Vector3.Zero;
            }
            // Setters on Position, Orientation, Scale and Radius ignore their value; these are
            // always read from the target.
            set { }
        }

        /// <summary>
        /// Camera orientation.
        /// </summary>
        public Matrix Orientation
        {
            get
            {
                if (this.target != null)
                    return this.target.Orientation;
                else
                    return Matrix.Identity;
            }
            set { }
        }
        /// <summary>
        /// Camera scale.
        /// </summary>
        public Vector3 Scale
        {
            get { return Vector3.One; }
            set { }
        }

        /// <summary>
        /// Camera radius.
        /// </summary>
        public float Radius
        {
            get
            {
                if (this.target != null)
                    return this.target.Radius;
                else
                    return 1.0f;
            }
            set { }
        }

        /// <summary>
        /// Retrieves the world transformation matrix
        /// </summary>
        public Matrix WorldTransformation
        {
            get 
            {
                Matrix t = Matrix.CreateTranslation(Position);
                // Rotation is applied first, then translation, so the orientation turns the camera
                // about its own centre.
                return Orientation * t;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sets the camera (without skybox)
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="eyePositionParameter"></param>
        /// <param name="worldParameter"></param>
        /// <param name="viewParameter"></param>
        /// <param name="viewProjectionParameter"></param>
        public void SetCamera(Effect effect, string eyePositionParameter,
            string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            // The matrices are rebuilt on every call, so changes to the target or the settings
            // show up without an explicit update.
            UpdateMatrices(false);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);
            Vector3 position = Position;
            // W is zero, so any transform the shader applies to this vector ignores translation.
            effect.Parameters[eyePositionParameter].SetValue(
                new Vector4(position.X, position.Y, position.Z, 0.0f));
        }

        /// <summary>
        /// Sets the camera
        /// </summary>
        /// <param name="eyePositionParameter"></param>
        /// <param name="worldParameter"></param>
        /// <param name="viewParameter"></param>
        /// <param name="viewProjectionParameter"></param>
        public void SetCamera(EffectParameter eyePositionParameter,
            EffectParameter worldParameter, EffectParameter viewParameter, 
            EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(false);

            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(view);
            viewProjectionParameter.SetValue(view * projection);
            Vector3 position = Position;
            eyePositionParameter.SetValue(
                new Vector4(position.X, position.Y, position.Z, 0.0f));
        }

        /// <summary>
        /// Sets the camera (with skybox)
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="eyePositionParameter"></param>
        /// <param name="worldParameter"></param>
        /// <param name="viewParameter"></param>
        /// <param name="viewProjectionParameter"></param>
        public void SetSkyBoxCamera(Effect effect, string eyePositionParameter,
            string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            UpdateMatrices(true);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);
            Vector3 position = Position;
            // In the skybox view the eye sits at the origin, so the eye position sent to the
            // shader is zero rather than the target's position.
            effect.Parameters[eyePositionParameter].SetValue(
                Vector4.Zero);
        }

        /// <summary>
        /// Sets the camera
        /// </summary>
        /// <param name="eyePositionParameter"></param>
        /// <param name="worldParameter"></param>
        /// <param name="viewParameter"></param>
        /// <param name="viewProjectionParameter"></param>
        public void SetSkyBoxCamera(EffectParameter eyePositionParameter,
            EffectParameter worldParameter, EffectParameter viewParameter, 
            EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(true);

            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(view);
            viewProjectionParameter.SetValue(view * projection);
            Vector3 position = Position;
            eyePositionParameter.SetValue(
                Vector4.Zero);
        }

        /// <summary>
        /// Sets the camera
        /// </summary>
        /// <param name="cubeMapFace"></param>
        /// <param name="effect"></param>
        /// <param name="eyePositionParameter"></param>
        /// <param name="worldParameter"></param>
        /// <param name="viewParameter"></param>
        /// <param name="viewProjectionParameter"></param>
        public void SetCamera(CubeMapFace cubeMapFace, Effect effect, 
                              string eyePositionParameter,
            string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            // The world matrix is identity, so geometry must already be in world space when drawn
            // with this camera.
            UpdateMatrices(false, cubeMapFace);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);
            Vector3 position = Position;
            effect.Parameters[eyePositionParameter].SetValue(
                new Vector4(position.X, position.Y, position.Z, 0.0f));
        }

        /// <summary>
        /// Sets the camera
        /// </summary>
        /// <param name="cubeMapFace"></param>
        /// <param name="effect"></param>
        /// <param name="eyePositionParameter"></param>
        /// <param name="worldParameter"></param>
        /// <param name="viewParameter"></param>
        /// <param name="viewProjectionParameter"></param>
        public void SetSkyBoxCamera(CubeMapFace cubeMapFace, Effect effect, 
                                    string eyePositionParameter,
            string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            UpdateMatrices(true, cubeMapFace);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);
            Vector3 position = Position;
            effect.Parameters[eyePositionParameter].SetValue(
                Vector4.Zero);
        }
        #endregion

        #region Web Library Implementation
        /// <summary>
        /// Returns the projection matrix for this camera
        /// </summary>
        public Matrix Projection
        {
            get
            {
                // Recomputed on each read so that edits to Settings take effect at once.
                UpdateProjection();
                return projection;
            }
        }

        /// <summary>
        /// Returns the view matrix for this camera
        /// </summary>
        public Matrix View
        {
            get
            {
                // Always the non-skybox view based on the target's orientation; a cube face view
                // set earlier is replaced.
                UpdateView(false);
                return view;
            }
        }

        /// <summary>
        /// Returns the view*projection matrix for this camera
        /// </summary>
        public Matrix ViewProjection
        {
            get
            {
                UpdateMatrices(false);
                return view * projection;
            }
        }

        /// <summary>
        /// Returns the CameraSettings object which controls camera appearance
        /// </summary>
        public CameraSettings Settings
        {
            get
            {
                return settings;
            }
            set
            {
                settings = value;
            }
        }

        /// <summary>
        /// Whether or not the current camera is doing 3D output (true) or 2D
        /// output (false)
        /// </summary>
        public bool Is3D
        {
            get;
            set;
        }

        /// <summary>
        /// If this camera is doing 3D output and using two buffers, this field
        /// determines which eyes buffer is currently being drawn to.
        /// </summary>
        public EyeSelection3D EyeSelection
        {
            get;
            set;
        }

        /// <summary>
        /// If this camera is doing 3D output and using two buffers, this field
        /// tells the distance between the projection centers of the camera 
        /// centers.  
        /// </summary>
        public float EyeHalfDistance
        {
            get;
            set;
        }

        /// <summary>
        /// If this camera is doing 3D output, this tells the approximate plane
        /// of the display.  Objects between this and the camera will begin to
        /// appear in front of the screen. Objects behind might appear to 
        /// bleed through the screen in some 3D output methods.
        /// </summary>
        public float FocusDistance
        {
            get;
            set;
        }
        #endregion

        #region ICamera Interface
        /// <summary>
        /// Gets the target of this camera.
        /// </summary>
        public ILocatable Target
        {
            // With no target a fresh Location is returned on every read, so changes made to it are
            // not kept.
            get
            {
                if (this.target != null)
                    return this.target;
                else
                    return new Location();
            }
            set { }

        }
        #endregion
    }
}

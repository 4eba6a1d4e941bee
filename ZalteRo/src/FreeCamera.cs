/*
 * Builds view and projection matrices for a free-flying camera that owns its position and
 * orientation and is steered by Move and YawPitchRoll. Each SetCamera or SetSkyBoxCamera call and
 * each matrix getter rebuilds the matrices from the current pose and CameraSettings, so movement
 * takes effect on the next request without an update step. The skybox view keeps only the rotation
 * by placing the eye at the origin. Scale and Radius are fixed at one, and writes to them are
 * discarded.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class FreeCamera : ICamera, ILocatable
    {
        #region Variables
        CameraSettings settings;
        
        Vector3 position = Vector3.Zero;
        Matrix orientation = Matrix.Identity;
        
        Matrix projection = Matrix.Identity;
        Matrix view = Matrix.Identity;
        #endregion

        #region Methods
        public FreeCamera(Vector3 position, Matrix orientation, CameraSettings settings)
        {
            this.Position = position;
            this.Orientation = orientation;
            // Every projection rebuild reads settings, so it must be non-null before the first
            // matrix is requested.
            this.settings = settings;
        }

        private void UpdateMatrices(bool skybox)
        {
            UpdateProjection();
            UpdateView(skybox);
        }
        private void UpdateProjection()
        {
            this.projection = Matrix.CreatePerspectiveFieldOfView(this.settings.FoV, this.settings.ScreenRatio, this.settings.Near, this.settings.Far);
        }
        private void UpdateView(bool skybox)
        {
            if (this.Target != null)
            {
                if (skybox)
                {
                    // With the eye at the origin looking along Backward, the translation drops
                    // out, so the sky turns with the camera but never gets closer as the camera
                    // moves.
                    this.view = Matrix.CreateLookAt(Vector3.Zero, this.Orientation.Backward, this.Orientation.Up);
                }    
                else
                    this.view = Matrix.CreateLookAt(this.Position, this.Position + this.Orientation.Backward, this.Orientation.Up);
            }
        }

        /// <summary>
        /// Moves in the camera's own frame: advance along Backward, strafe along -Right and ascend
        /// along Up, with no time scaling. E.g. identity orientation and Move(1, 2, 0) adds (0,0,1)
        /// + (-2,0,0), an offset of (-2,0,1).
        /// </summary>
        public void Move(float advance, float strafe, float ascend)
        {
            this.position += orientation.Backward * advance + orientation.Right * -strafe + orientation.Up * ascend;
        }

        /// <summary>
        /// Angles are in degrees. Each non-zero angle rotates the orientation about its own current
        /// axis, in the order yaw, pitch, roll, so pitch uses the Right axis already turned by yaw.
        /// Yaw and pitch are negated and roll is not; e.g. yaw 90 becomes -π/2 radians about Up.
        /// Post-multiplying by a rotation about the matrix's own Up row leaves that row unchanged
        /// and turns Right and Backward.
        /// </summary>
        public void YawPitchRoll(float yaw, float pitch, float roll)
        {
            if(yaw != 0)
                this.orientation = this.orientation * Matrix.CreateFromAxisAngle(this.orientation.Up, MathHelper.ToRadians(-yaw));
            
            if(pitch != 0)
                this.orientation = this.orientation * Matrix.CreateFromAxisAngle(this.orientation.Right, MathHelper.ToRadians(-pitch));
            
            if(roll != 0)
                this.orientation = this.orientation * Matrix.CreateFromAxisAngle(this.orientation.Backward, MathHelper.ToRadians(roll));
        }
        #endregion

        #region Properties
        public Vector3 Up
        {
            get { return Orientation.Up; }
        }
        #endregion


        #region ILocatable Members

        public Vector3 Position
        {
            get
            {
                return this.position;
            }
            set
            {
                this.position = value;
            }
        }

        public Matrix Orientation
        {
            get
            {
                return this.orientation;
            }
            set
            {
                this.orientation = value;
            }
        }

        public Vector3 Scale
        {
            get
            {
                return Vector3.One;
            }
            set
            {
                //do nothing
            }
        }

        public float Radius
        {
            get
            {
                return 1f;
            }
            set
            {
                //do nothing
            }
        }

        public Matrix WorldTransformation
        {
            get
            {
                // Rotation is applied before translation, so the camera's axes sit at its
                // position.
                Matrix t = Matrix.CreateTranslation(this.position);
                return this.orientation * t;
            }
        }

        #endregion

        #region ICamera Members

        public void SetCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            // Rebuilds both matrices from the current pose before writing, so the parameters
            // reflect the latest Move and YawPitchRoll. The eye position is sent with w = 0.
            UpdateMatrices(false);
            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(this.view);
            effect.Parameters[viewProjectionParameter].SetValue(this.view* this.projection);
            Vector3 epos = Position;
            effect.Parameters[eyePositionParameter].SetValue(new Vector4(epos, 0));
        }

        public void SetCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(false);
            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(this.view);
            viewProjectionParameter.SetValue(this.view * this.projection);
            Vector3 epos = Position;
            eyePositionParameter.SetValue(new Vector4(epos, 0));
        }

        public void SetSkyBoxCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            // In this skybox variant the view drops the translation, but the eye position sent is
            // still the real Position.
            UpdateMatrices(true);
            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(this.view);
            effect.Parameters[viewProjectionParameter].SetValue(this.view * this.projection);
            Vector3 epos = Position;
            effect.Parameters[eyePositionParameter].SetValue(new Vector4(epos, 0));
        }

        public void SetSkyBoxCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(true);
            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(this.view);
            viewProjectionParameter.SetValue(this.view * this.projection);
            Vector3 epos = Position;
            eyePositionParameter.SetValue(new Vector4(epos, 0));

        }

        public Matrix Projection
        {
            get
            {
                UpdateProjection();
                return this.projection;
            }
        }

        public Matrix View
        {
            get
            {
                // Rebuilds only the non-skybox view and leaves the projection as it was last
                // built.
                UpdateView(false);
                return this.view;
            }
        }

        public Matrix ViewProjection
        {
            get
            {
                UpdateMatrices(false);
                return this.view *  this.projection;
            }
        }

        public CameraSettings Settings
        {
            get
            {
                return this.settings;
            }
            set
            {
                this.settings = value;
            }
        }

        public bool Is3D
        {
            get;
            set;
        }

        public EyeSelection3D EyeSelection
        {
            get;
            set;
        }

        public float EyeHalfDistance
        {
            get;
            set;
        }

        public float FocusDistance
        {
            get;
            set;
        }

        public ILocatable Target
        {
            get
            {
                // A new Location one unit ahead along Backward is built on each read, matching the
                // normal look point. Writes are ignored.
                return new Location(this.Position + this.orientation.Backward);
            }
            set{
                //do nothing
            }
        }

        #endregion  
    }
}

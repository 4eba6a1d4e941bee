/*
 * Builds view and projection matrices for a camera that rides on another ILocatable, reading that
 * target's position and orientation on every request instead of keeping its own. Each SetCamera or
 * SetSkyBoxCamera call and each matrix getter rebuilds the matrices from the current target and
 * CameraSettings, so no separate update step has to be called first. The normal view can shift the
 * eye sideways for a left or right stereo image while the look point stays put. The skybox view
 * moves the eye to Position scaled by SkyBoxScaleFactor. Writes to the ILocatable members are
 * discarded, because all placement comes from the target.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class FirstPersonCamera : ICamera, ILocatable
    {
        #region Variables
        /// <summary>
        /// Followed object. It may be null, in which case the camera reports the origin, identity
        /// orientation and radius 1.
        /// </summary>
        ILocatable target;
        CameraSettings settings;
        
        Matrix projection = Matrix.Identity;
        Matrix view = Matrix.Identity;
        /// <summary>
        /// Starts at zero, so until it is set the skybox eye stays at the origin whatever Position
        /// is; e.g. factor (0,0,0) at Position (500,20,0) gives eye (0,0,0).
        /// </summary>
        Vector3 skyBoxScaleFactor = Vector3.Zero;
        #endregion

        #region Methods
        public FirstPersonCamera(ILocatable target, CameraSettings settings)
        {
            this.target = target;
            this.settings = settings;
            // A focus of 1 puts the normal look point one unit ahead and keeps the skybox offset,
            // which divides by FocusDistance, finite. A focus of zero would divide by zero there
            // and would put the normal look point on Position itself.
            this.FocusDistance = 1;
        }

        private void  UpdateMatrices(bool skybox)
        {
            UpdateProjection();
            UpdateView(skybox);
        }
        private void UpdateProjection()
        {
            // Rebuilt from settings on every request, so edits to the shared CameraSettings show
            // up on the next call. XNA rejects a FoV outside (0, π), a non-positive Near or Far,
            // or a Near that is not below Far.
            this.projection = Matrix.CreatePerspectiveFieldOfView(this.settings.FoV, this.settings.ScreenRatio, this.settings.Near, this.settings.Far);
        }
        private void UpdateView(bool skybox)
        {
            if (this.Target != null)
            {
                Vector3 offset;
                // The skybox eye is Position scaled per axis by SkyBoxScaleFactor; e.g. a factor
                // of 0.01 at position (100,0,0) gives (1,0,0). The look point is one unit ahead,
                // so the offset, against the eye's own shift, is divided by FocusDistance to keep
                // the same angle: half distance 0.5 at focus 5 gives a shift of 0.1.
                if (skybox)
                {
                    offset = Vector3.Zero;
                    if (this.Is3D && this.EyeSelection == EyeSelection3D.Left)
                    {
                        offset = -this.Orientation.Right * this.EyeHalfDistance / this.FocusDistance;
                    }
                    else if (this.Is3D && this.EyeSelection == EyeSelection3D.Right)
                    {
                        offset = this.Orientation.Right * this.EyeHalfDistance / this.FocusDistance;
                    }

                    this.view = Matrix.CreateLookAt(this.Position * this.skyBoxScaleFactor, this.Position * this.skyBoxScaleFactor + this.Orientation.Backward + offset, this.Orientation.Up);

                    return;
                }

                // In the normal view the eye itself moves, the left eye along +Right and the right
                // eye along -Right, while the look point stays at Position plus FocusDistance
                // along Backward, so both eyes converge on that point. E.g. EyeHalfDistance 0.5,
                // Right (1,0,0) and Position at the origin put the left eye at (0.5,0,0). Center,
                // or Is3D false, leaves the eye on Position.
                offset = Vector3.Zero;
                if (this.Is3D && this.EyeSelection == EyeSelection3D.Left)
                {
                    offset = this.Orientation.Right * this.EyeHalfDistance;
                }
                else if (this.Is3D && this.EyeSelection == EyeSelection3D.Right)
                {
                    offset = this.Orientation.Right * -this.EyeHalfDistance;
                }

                // The camera looks along the target's Backward axis, not Forward, and takes the
                // target's Up as the view's up.
                this.view = Matrix.CreateLookAt(this.Position + offset, this.Position + this.Orientation.Backward * this.FocusDistance, this.Orientation.Up);
            }
        }
        #endregion

        #region Properties
        public Vector3 Up
        {
            get { return Orientation.Up; }
        }
        #endregion

        #region ILocatable 

        public Vector3 Position
        {
            get
            {
                // With no target the camera reports the origin.
                if (this.target != null)
                    return this.target.Position;
                else
                    return Vector3.Zero;
            }
            set
            {
                //do nothing because position not used in localnav cam.
            }
        }

        public Matrix Orientation
        {
            get
            {
                if (this.target != null)
                    return this.target.Orientation;
                else
                    return Matrix.Identity;
            }
            set
            {
                //do nothing because orientation not used in localnav cam.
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
                if (this.target != null)
                    return this.target.Radius;
                else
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
                // Rotation is applied before translation under XNA's row-vector convention, so the
                // result puts the camera's axes at Position.
                Matrix t = Matrix.CreateTranslation(Position);
                return this.Orientation * t;
            }
        }

        #endregion

        #region ICamera Members

        public void SetCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            // Rebuilds both matrices from the target's current pose before any parameter is
            // written, so the view and view-projection always describe the same pose. The eye
            // position is sent with w = 0.
            UpdateMatrices(false);
            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(this.view);
            // View times projection is the world-to-clip order for XNA's row vectors.
            effect.Parameters[viewProjectionParameter].SetValue(this.view * this.projection);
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
            // Gives the same outputs as SetCamera but with the skybox view. The eye position sent
            // to the shader is still the unscaled Position.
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
                // Only the view is rebuilt, and always as the normal non-skybox view, so reading
                // View after SetSkyBoxCamera replaces the skybox matrix.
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

        public Vector3 SkyBoxScaleFactor
        {
            get
            {
                return skyBoxScaleFactor;
            }
            set
            {
                skyBoxScaleFactor = value;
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
                // With no target, a new Location is returned on each read instead of null. Writes
                // are ignored.
                if (this.target != null)
                    return this.target;
                else
                    return new Location(); 
            }
            set{
                //do nothing
            }
        }

        #endregion  
    }
}

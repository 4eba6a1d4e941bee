/*
 * Builds view and projection matrices for a camera that looks at a target, storing its eye either
 * as a world position or, in relative mode, as an offset from the target. Nothing is cached
 * between reads: every View, Projection, ViewProjection or SetCamera call rebuilds the matrices
 * from the current settings and target. Orbit, Approach and the Distance setter turn the eye into
 * a target-relative offset, change it, and convert back in world mode. The skybox variants put the
 * eye at the origin looking the same way, so only the viewing direction reaches the sky shader.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class TrackingCamera : ICamera, ILocatable
    {
        /// <summary>
        /// Object the camera looks at; Orbit, Approach and Distance need it set when
        /// relativePosition is false.
        /// </summary>
        ILocatable target;

        /// <summary>
        /// When true, position holds the eye's offset from the target rather than a world point.
        /// </summary>
        bool relativePosition;

        CameraSettings settings;

        Vector3 position = Vector3.Zero;

        Vector3 up = Vector3.Up;

        Matrix projection = Matrix.Identity;

        Matrix view = Matrix.Identity;

        public TrackingCamera(Vector3 position, ILocatable target,
            bool relative, CameraSettings settings)
        {
            Position = position;
            Target = target;
            relativePosition = relative;
            this.settings = settings;
        }

        private void UpdateMatrices(bool skybox)
        {
            UpdateProjection();
            UpdateView(skybox);
        }

        private void UpdateProjection()
        {
            // Read straight from the settings each time, so changes to field of view, ratio or
            // clip planes apply on the next read.
            projection = Matrix.CreatePerspectiveFieldOfView(settings.FoV, settings.ScreenRatio, settings.Near, settings.Far);
        }

        private void UpdateView(bool skybox)
        {
            // Without a target the view keeps its last value.
            if (Target != null)
            {
                if (skybox == true)
                {
                    // In relative mode the offset points from target to eye, so its negation is
                    // the direction to look.
                    Vector3 targetpos = -Position;

                    if (RelativePosition == false)
                        targetpos = Target.Position - Position;

                    // An eye at the origin drops the camera's translation and leaves only its
                    // direction.
                    view = Matrix.CreateLookAt(Vector3.Zero, targetpos, up);
                }
                else
                {
                    Vector3 offset = Vector3.Zero;

                    if (RelativePosition)
                        offset = Target.Position;

                    view = Matrix.CreateLookAt(Position + offset, Target.Position, up);
                }
            }
        }

        /// <summary>
        /// Yaws the eye about up by theta degrees and tilts it by phi degrees about the axis across
        /// the offset and up, keeping its distance from the target.
        /// </summary>
        public void Orbit(float theta, float phi)
        {
            Vector3 pos = position;

            if (RelativePosition == false)
                pos = position - Target.Position;

            float magnitude = pos.Length();

            pos.Normalize();

            Matrix rot = Matrix.CreateFromAxisAngle(up, MathHelper.ToRadians(theta));
            // Angle in degrees between the eye offset and up.
            double dir = MathHelper.ToDegrees((float)Math.Abs(Math.Acos(Vector3.Dot(pos, up))));

            // Positive phi tilts toward up, lowering dir by phi, and is capped to stop 1° short of
            // up: with dir 10 and phi 15, phi becomes 9.
            if (dir - phi <= 1.0 && phi > 0)
                phi = (float)Math.Max(dir - 1.0, 0);

            // Negative phi tilts away from up and is capped 1° short of straight down: with dir
            // 170 and phi −15, phi becomes −9.
            if (dir - phi >= 179.0 && phi < 0)
                phi = (float)Math.Min(0, dir - 179.0);

            Matrix rot2 = Matrix.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(pos, up)), MathHelper.ToRadians(phi));

            // The tilt comes first, about the axis found from the unturned position.
            Matrix rot_final = rot2 * rot;

            pos = Vector3.Normalize(Vector3.Transform(pos, rot_final));
            pos = pos * magnitude;

            if (RelativePosition == false)
                pos += Target.Position;

            position = pos;
        }

        /// <summary>
        /// Moves the eye toward the target by amount times half the current distance: at distance
        /// 10, amount 0.2 moves it 1 unit closer, and negative amounts move it away.
        /// </summary>
        public void Approach(float amount)
        {
            Vector3 pos = position;

            if (RelativePosition == false)
                pos = position - Target.Position;

            float magnitude = pos.Length();
            position -= Vector3.Normalize(pos) * amount * magnitude * 0.5f;
        }

        public bool RelativePosition
        {
            get
            {
                return relativePosition;
            }
            set
            {
                // Converts the stored position so the eye keeps the same world point when the mode
                // changes; without a target only the flag flips.
                if (relativePosition != value && Target != null)
                {
                    if (value == true)
                        Position -= Target.Position;
                    else
                        Position = Target.Position + Position;
                }

                relativePosition = value;
            }
        }


        /// <summary>
        /// Up vector towards the sky.
        /// </summary>
        public Vector3 Up
        {
            get
            {
                return up;
            }
            set
            {
                up = value;
            }
        }

        /// <summary>
        /// Distance from the target vector.
        /// </summary>
        public float Distance
        {
            get
            {
                // In relative mode the stored position is the offset from the target.
                return RelativePosition ? position.Length() : Vector3.Distance(Target.Position, position);
            }
            // Keeps the eye's direction from the target and sets its distance to value.
            set
            {
                Vector3 pos = position;

                if (RelativePosition == false)
                    pos = position - Target.Position;

                position = Vector3.Normalize(pos) * value;

                if (RelativePosition == false)
                    position += Target.Position;
            }
        }

        #region ILocatable Members

        public Vector3 Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }

        public Matrix Orientation
        {
            get
            {
                return View;
            }
            set
            {
                //The camera's orientation is base on the View matrix, not the other way around.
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
                //Camera can't be scaled.
            }
        }

        public float Radius
        {
            get
            {
                return 1.0f;
            }
            set
            {
                //Camera's radius can't be adjusted.
            }
        }

        public Matrix WorldTransformation
        {
            get
            {
                // The view is the inverse of the camera's world transform.
                return Matrix.Invert(View);
            }
        }

        #endregion

        #region ICamera Members

        /// <summary>
        /// Rebuilds the matrices before writing them; world is identity and view × projection
        /// follows XNA's row-vector order. The eye is sent as a world point, adding the target when
        /// relative, with w set to 0.
        /// </summary>
        public void SetCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            UpdateMatrices(false);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);

            Vector3 pos = Position;

            if (RelativePosition && target != null)
                pos += target.Position;

            effect.Parameters[eyePositionParameter].SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        public void SetCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(false);

            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(view);
            viewProjectionParameter.SetValue(view * projection);

            Vector3 pos = Position;

            if (RelativePosition && target != null)
                pos += target.Position;

            eyePositionParameter.SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        /// <summary>
        /// Same as SetCamera except that the view is the origin-centered skybox view; the eye
        /// parameter still carries the real world eye.
        /// </summary>
        public void SetSkyBoxCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            UpdateMatrices(true);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);

            Vector3 pos = Position;

            if (RelativePosition && target != null)
                pos += target.Position;

            effect.Parameters[eyePositionParameter].SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        public void SetSkyBoxCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(true);

            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(view);
            viewProjectionParameter.SetValue(view * projection);

            Vector3 pos = Position;

            if (RelativePosition && target != null)
                pos += target.Position;

            eyePositionParameter.SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        /// <summary>
        /// Reading recomputes the matrix, so these getters also refresh the stored field.
        /// </summary>
        public Matrix Projection
        {
            get 
            {
                UpdateProjection();
                return projection;
            }
        }

        public Matrix View
        {
            get 
            {
                UpdateView(false);
                return view;
            }
        }

        public Matrix ViewProjection
        {
            get
            {
                UpdateMatrices(false);
                return view * projection;
            }
        }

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

        /// <summary>
        /// Replaced without touching position, so in relative mode the eye moves with the new
        /// target while in world mode it stays put.
        /// </summary>
        public ILocatable Target
        {
            get
            {
                return target;
            }
            set
            {
                target = value;
            }
        }

        #endregion
    }
}

/*
 * Builds a fixed top-down orthographic camera and feeds its matrices to XNA effects. The
 * projection is a square view volume `size` units wide and tall, using the near and far planes
 * from `settings`. The view looks from the origin straight down. Every
 * `SetCamera`/`SetSkyBoxCamera` call and every matrix getter rebuilds the matrices before using
 * them, so a new `Settings` value or camera size takes effect on the next access. The effect
 * receives an identity world matrix, the view, the combined view-projection and an eye position.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class OrthoCamera : ICamera
    {
        private CameraSettings settings;
        /// <summary>
        /// Width and height of the view volume in world units, and also the eye height reported to
        /// shaders. For example, 250 shows a 250×250 region centred on the view axis (−125 to 125
        /// each way). The constructor replaces this default.
        /// </summary>
        private float size = 250;
        /// <summary>
        /// `CreateLookAt` needs an up vector that is not parallel to the look direction. `Backward`
        /// (0,0,1) is perpendicular to `Down`, so the view is well defined.
        /// </summary>
        private Vector3 up = Vector3.Backward;

        private Matrix projection = Matrix.Identity;
        private Matrix view = Matrix.Identity;

        public OrthoCamera(float size, CameraSettings settings)
        {
            this.size = size;
            this.settings = settings;
        }

        private void UpdateMatrices(bool skybox)
        {
            UpdateProjection();
            UpdateView(skybox);
        }

        private void UpdateProjection()
        {
            // Near and far are read fresh on each rebuild, so assigning `Settings` changes the
            // clip planes without any other call.
            projection = Matrix.CreateOrthographic(size, size, settings.Near, settings.Far);
        }

        private void UpdateView(bool skybox)
        {
            view = Matrix.CreateLookAt(Vector3.Zero, Vector3.Down, up);
        }

        public void SetCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            UpdateMatrices(false);

            // Each named parameter must exist in the effect, because the indexer result is used
            // directly.
            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            // XNA uses row vectors, so `view * projection` applies the view first and then the
            // projection.
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);

            Vector3 pos = Vector3.Up * size;
            // With the default size this gives (0, 250, 0, 0).
            effect.Parameters[eyePositionParameter].SetValue(new Vector4(pos.X,pos.Y,pos.Z,0));
        }

        public void SetCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(false);

            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(view);
            viewProjectionParameter.SetValue(view * projection);

            Vector3 pos = Vector3.Up * size;
            eyePositionParameter.SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        public void SetSkyBoxCamera(Effect effect, string eyePositionParameter, string worldParameter, string viewParameter, string viewProjectionParameter)
        {
            UpdateMatrices(true);

            effect.Parameters[worldParameter].SetValue(Matrix.Identity);
            effect.Parameters[viewParameter].SetValue(view);
            effect.Parameters[viewProjectionParameter].SetValue(view * projection);

            Vector3 pos = Vector3.Up * size;
            effect.Parameters[eyePositionParameter].SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        public void SetSkyBoxCamera(EffectParameter eyePositionParameter, EffectParameter worldParameter, EffectParameter viewParameter, EffectParameter viewProjectionParameter)
        {
            UpdateMatrices(true);

            worldParameter.SetValue(Matrix.Identity);
            viewParameter.SetValue(view);
            viewProjectionParameter.SetValue(view * projection);

            Vector3 pos = Vector3.Up * size;
            eyePositionParameter.SetValue(new Vector4(pos.X, pos.Y, pos.Z, 0));
        }

        public Matrix Projection
        {
            get { UpdateProjection(); return projection; }
        }

        public Matrix View
        {
            get { UpdateView(false); return view; }
        }

        public Matrix ViewProjection
        {
            // Rebuilds both matrices, so the product always reflects the current size and
            // settings.
            get { UpdateMatrices(false); return view*projection; }
        }

        public CameraSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }


        public bool Is3D { get; set; }
        public ZalteRo.EyeSelection3D EyeSelection { get; set; }
        public float EyeHalfDistance { get; set; }
        public float FocusDistance { get; set; }
        public ZalteRo.ILocatable Target
        {
            get
            {
                return new Location();
            }
            set
            {
            }
        }
    }
}

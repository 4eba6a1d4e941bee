using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    /// <summary>
    /// A light source whose settings are copied into fixed-size static arrays by ApplytoShader and
    /// uploaded to an effect. Only the first maxLights entries of a lights array are ever used.
    /// </summary>
    public class Light
    {
        #region Statics

        /// <summary>
        /// The maximum number of lights
        /// </summary>
        public static int maxLights = 4;
        /// <summary>
        /// These arrays are sized once from maxLights when the class is first used. Changing
        /// maxLights afterwards does not resize them, so a larger value would make ApplytoShader
        /// index past their end.
        /// </summary>
        static Vector4[] sources = new Vector4[maxLights];
        static Vector4[] dirs = new Vector4[maxLights];
        static Vector4[] ambients = new Vector4[maxLights];
        static Vector4[] diffuses = new Vector4[maxLights];
        static Vector4[] speculars = new Vector4[maxLights];
        static int[] actives = new int[maxLights];
        static int[] directionals = new int[maxLights];
        static float[] ranges = new float[maxLights];
        static int[] lightCastShadow = new int[maxLights];

        #endregion

        /// <summary>
        /// Is the light active ?
        /// </summary>
        public bool isActive = false;
        /// <summary>
        /// Is the light giving directional light ?
        /// </summary>
        public bool isDirectional = false;
        /// <summary>
        /// In directional mode is the shadow orthographic or perspective ?
        /// </summary>
        public bool isOrthographic = false;
        /// <summary>
        /// Does the light cast shadow otherwise we will use a blob
        /// </summary>
        public bool castShadow = false;

        /// <summary>
        /// Range of the light
        /// </summary>
        public float lightRange = 1250.0f;
        /// <summary>
        /// Source position of the light
        /// </summary>
        public Vector4 lightSource = new Vector4(0, 0, -100, 1);
        /// <summary>
        /// Target position of the light
        /// </summary>
        public Vector4 lightTarget = new Vector4(0, 0, 0, 1);
        /// <summary>
        /// Light direction
        /// </summary>
        public Vector4 lightDirection = new Vector4(0, 0, 1, 1);
        /// <summary>
        /// The ambient color of the light
        /// </summary>
        public Vector4 ambientColor = new Vector4(0, 0, 0, 1);
        /// <summary>
        /// The diffuse color of the light
        /// </summary>
        public Vector4 diffuseColor = new Vector4(1, 1, 1, 1);
        /// <summary>
        /// The specular color of the light
        /// </summary>
        public Vector4 specularColor = new Vector4(1, 1, 1, 1);
        /// <summary>
        /// Opening angle for perspective shadowmap
        /// Wider angle is easier for moving target
        /// </summary>
        public float aperture = MathHelper.PiOver2;
        /// <summary>
        /// Width-to-height ratio of the shadow map. It is the aspect ratio of the perspective
        /// projection and multiplies the width of the orthographic one, so 1250 * 1.3 gives 1625
        /// units wide.
        /// </summary>
        public float shadowMapRatio = 1.3f;
        float flashTimer = 0;
        /// <summary>
        /// Duration of the flash effect (you decide duration)
        /// </summary>
        public float flashDuration = 0;

        /// <summary>
        /// Constructor for a simple point spot light(bulb)
        /// </summary>
        /// <param name="source">Position of the light</param>
        /// <param name="ambient">Ambient color of the light</param>
        /// <param name="diffuse">Diffuse color of the light</param>
        /// <param name="specular">Specular color of the light</param>
        /// <param name="range">Range of the light</param>
        public Light(Vector4 source, Vector4 ambient, Vector4 diffuse, Vector4 specular, float range)
        {
            // This constructor leaves castShadow false, lightTarget at its default and
            // lightDirection at its default of +Z. ApplytoShader later recomputes the direction
            // from target minus source for non-directional lights.
            isActive = true;
            lightSource = source;
            ambientColor = ambient;
            diffuseColor = diffuse;
            specularColor = specular;
            lightRange = range;
        }

        /// <summary>
        /// Constructor for a simple cone spot light
        /// </summary>
        /// <param name="source">Position of the light source</param>
        /// <param name="target">Position of the light target</param>
        /// <param name="ambient">Ambient color of the light</param>
        /// <param name="diffuse">Diffuse color of the light</param>
        /// <param name="specular">Specular color of the light</param>
        /// <param name="range">Range of the light</param>
        /// <param name="spotAperture">Opening angle of the light</param>
        public Light(Vector4 source, Vector4 target, Vector4 ambient, Vector4 diffuse, Vector4 specular, float range, float spotAperture, float shadowmapRatio)
        {
            isActive = true;
            lightSource = source;
            lightTarget = target;
            // If source equals target the difference is a zero vector, and normalizing it gives
            // NaN components.
            lightDirection = Vector4.Normalize(target - source);
            ambientColor = ambient;
            diffuseColor = diffuse;
            specularColor = specular;
            lightRange = range;
            aperture = spotAperture;
            castShadow = true;
            shadowMapRatio = shadowmapRatio;

        }

        /// <summary>
        /// Constructor for a simple perspective directional light
        /// </summary>
        /// <param name="direction">Direction of the light</param>
        /// <param name="ambient">Ambient color of the light</param>
        /// <param name="diffuse">Diffuse color of the light</param>
        /// <param name="specular">Specular color of the light</param>
        public Light(Vector4 direction, Vector4 ambient, Vector4 diffuse, Vector4 specular)
        {
            // The direction light keeps the default lightRange and lightSource. Its shadow
            // matrices would use the perspective branch with those defaults.
            isActive = true;
            isDirectional = true;
            lightDirection = Vector4.Normalize(direction);
            ambientColor = ambient;
            diffuseColor = diffuse;
            specularColor = specular;

        }
        /// <summary>
        /// Constructor for a simple orthographic directional light
        /// </summary>
        /// <param name="source">Source of the light</param>
        /// <param name="target">Target of the light</param>
        /// <param name="ambient">Ambient color of the light</param>
        /// <param name="diffuse">Diffuse color of the light</param>
        /// <param name="specular">Specular color of the light</param>
        /// <param name="range">Range of the light</param>
        /// <param name="shadowmapRatio">Ratio of the shadowmap</param>

        public Light(Vector4 source, Vector4 target, Vector4 ambient, Vector4 diffuse, Vector4 specular, float range, float shadowmapRatio)
        {
            // GetSpotLightMatrices looks from the source to the target.
            isActive = true;
            isDirectional = true;
            isOrthographic = true;
            castShadow = true;
            lightSource = source;
            lightTarget = target;
            lightDirection = Vector4.Normalize(target - source);
            ambientColor = ambient;
            diffuseColor = diffuse;
            specularColor = specular;
            lightRange = range;
            shadowMapRatio = shadowmapRatio;
        }

        /// <summary>
        /// Retieves spotlight matrices
        /// </summary>
        /// <param name="matView">View matrix</param>
        /// <param name="matViewProj">View projection matrix</param>
        /// <param name="matTexture">Texture matrix</param>
        /// <param name="Up">Up vector of the light</param>
        public void GetSpotLightMatrices(out Matrix matView, out Matrix matViewProj, out Matrix matTexture, Vector3 Up)
        {
            // A bias of 0.5 maps clip space from -1..1 into the 0..1 range of texture coordinates.
            GetSpotLightMatrices(out matView, out matViewProj, out matTexture, Up, 0.5f);
        }

        /// <summary>
        /// Retieves spotlight matrices
        /// </summary>
        /// <param name="matView">View matrix</param>
        /// <param name="matViewProj">View projection matrix</param>
        /// <param name="matTexture">Texture matrix</param>
        /// <param name="Up">Up vector of the light</param>
        /// <param name="biasValue">value of the bias of the shadow</param>
        public void GetSpotLightMatrices(out Matrix matView, out Matrix matViewProj, out Matrix matTexture, Vector3 Up,float biasValue)
        {
            Matrix matLightProj;          
            if (isOrthographic)
            {
                // The orthographic volume is centred on the light, with the near plane at
                // -lightRange, so geometry behind the source is still inside the shadow map.
                matLightProj= Matrix.CreateOrthographic(lightRange * shadowMapRatio, lightRange, -lightRange, lightRange);
            }
            else
            {
                // The near plane is fixed at 1.0. Raising it improves depth precision but clips
                // casters closer than 1 unit to the light.
                matLightProj = Matrix.CreatePerspectiveFieldOfView(aperture, shadowMapRatio, 1.0f, lightRange);
            }
            Matrix matLightView = Matrix.CreateLookAt(new Vector3(lightSource.X, lightSource.Y, lightSource.Z), new Vector3(lightTarget.X, lightTarget.Y, lightTarget.Z), Up);

            // XNA uses row vectors, so view comes first and projection second.
            Matrix matLightViewProj = matLightView * matLightProj;

            // This is the scale-and-bias matrix. With bias b, x' = b*x + b and y' = -b*y + b. At b
            // = 0.5, clip x of -1 becomes u of 0 and clip y of 1 becomes v of 0. Y is negated
            // because texture v grows downward.
            Matrix matLightScaleBias = new Matrix(0.0f, 0.0f, 0.0f, 0.0f,
                                      0.0f, 0.0f, 0.0f, 0.0f,
                                      0.0f, 0.0f, 0.0f, 0.0f,
                                      0.0f, 0.0f, 0.0f, 0.0f);
            matLightScaleBias.M11 = biasValue;
            matLightScaleBias.M22 = -biasValue;
            matLightScaleBias.M33 = biasValue;

            matLightScaleBias.M41 = biasValue;
            matLightScaleBias.M42 = biasValue;
            matLightScaleBias.M43 = biasValue;
            matLightScaleBias.M44 = 1.0f;

            matViewProj = matLightViewProj;
            // This texture matrix takes world positions straight to shadow-map coordinates, where
            // matViewProj only reaches clip space.
            matTexture = matLightViewProj * matLightScaleBias;
            matView = matLightView;
        }

        /// <summary>
        /// Make the light flash
        /// </summary>
        /// <param name="duration">Duration of the flash</param>
        public void Flash(float duration)
        {
            isActive = true;
            // Setting both the timer and the duration starts a countdown. While it runs,
            // ApplytoShader scales the range by timer/duration, so the range shrinks from full to
            // zero.
            flashTimer = duration;
            flashDuration = duration;
        }

        /// <summary>
        /// Update the light
        /// </summary>
        /// <param name="time">Time step</param>
        public void Update(float time)
        {
            // Once the timer drops below 0 the next update switches the light off and clears the
            // flash. A light with flashDuration 0 is never affected.
            if (flashTimer >= 0 && flashDuration>0)
            {
                flashTimer -= time;
            }
            else if (flashDuration > 0)
            {
                isActive = false;
                flashDuration = 0;
                flashTimer = 0;
            }
        }

        /// <summary>
        /// Uploads the light information to an XNA 3.1 effect
        /// </summary>
        /// <param name="effect">The effect to receive the light's information</param>
        /// <param name="lights">Array of lights. null are allowed to ensure
        /// light sorting.</param>
        public static void ApplytoShader(Effect effect, Light[] lights)
        {
            // A null array uploads nothing, and the shader keeps whatever values it had before.
            if (lights == null)
                return;
            else
            {
                int nLights = 0;
                for (int i = 0; i < lights.Length
                    && i < maxLights; i++)
                {
                    // A null entry keeps its slot, switched off, so the lights after it keep
                    // theirs; nLights counts up to the last light.
                    if (lights[i] == null)
                    {
                        actives[i] = 0;
                        continue;
                    }
                    sources[i] = lights[i].lightSource;

                    if (!lights[i].isDirectional)
                    {
                        // This overwrites the light's own lightDirection field, not only the
                        // uploaded copy.
                        lights[i].lightDirection = Vector4.Normalize(lights[i].lightTarget - lights[i].lightSource);
                    }
                    dirs[i] = lights[i].lightDirection;
                    ambients[i] = lights[i].ambientColor;
                    diffuses[i] = lights[i].diffuseColor;
                    speculars[i] = lights[i].specularColor;

                    if (lights[i].flashTimer >= 0 && lights[i].flashDuration>0)
                    {
                        // Example: range 1000, timer 0.25, duration 1 gives an uploaded range of
                        // 250.
                        ranges[i] = lights[i].lightRange * (lights[i].flashTimer / lights[i].flashDuration);
                    }
                    else
                    {
                        ranges[i] = lights[i].lightRange;
                    }
                    if (lights[i].isActive)
                    {
                        actives[i] = 1;
                    }
                    else
                    {
                        actives[i] = 0;
                    }
                    if (lights[i].isDirectional)
                    {
                        directionals[i] = 1;
                    }
                    else
                    {
                        directionals[i] = 0;
                    }
                    if (lights[i].castShadow)
                    {
                        lightCastShadow[i] = 1;
                    }
                    else
                    {
                        lightCastShadow[i] = 0;
                    }
                    nLights = i + 1;
                }
                // The parameter names below must exist in the effect, or the indexer lookup fails.
                // The full static arrays are always sent, including stale slots beyond nLights.
                effect.Parameters["usedLightCount"].SetValue(nLights);

                effect.Parameters["LightRange"].SetValue(ranges);
                effect.Parameters["LightActive"].SetValue(actives);
                effect.Parameters["LightDirectionnal"].SetValue(directionals);
                effect.Parameters["LightCastShadow"].SetValue(lightCastShadow);

                effect.Parameters["vecLightDir"].SetValue(dirs);
                effect.Parameters["vecLightPos"].SetValue(sources);
                effect.Parameters["LightAmbientColor"].SetValue(ambients);
                effect.Parameters["LightDiffuseColor"].SetValue(diffuses);
                effect.Parameters["LightSpecularColor"].SetValue(speculars);
            }
        }
    }
}

// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): effects whose parameters and techniques exist for any name.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>An effect with no shader program: Begin, End and CommitChanges do nothing.</summary>
    public class Effect : GraphicsResource
    {
        internal Effect(GraphicsDevice graphicsDevice)
        {
            Parameters = new EffectParameterCollection();
            Techniques = new EffectTechniqueCollection();
            // CurrentTechnique starts as a technique of its own, not one held in Techniques, so no
            // name given to Techniques returns it; in XNA it starts as the effect's first
            // technique.
            CurrentTechnique = new EffectTechnique();
        }

        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }

        public void Begin(SaveStateMode saveStateMode) { }
        public void End() { }
        public void CommitChanges() { }
    }

    /// <summary>Holds an item for every name, created on first use.</summary>
    public class EffectNamedCollection<T>
    {
        private readonly Dictionary<string, T> items = new Dictionary<string, T>();
        private readonly Func<T> create;

        internal EffectNamedCollection(Func<T> create) { this.create = create; }

        public T this[string name]
        {
            get
            {
                lock (items)
                {
                    T item;
                    // A name the effect does not define gets a new item here, where XNA returns
                    // null for it.
                    if (!items.TryGetValue(name, out item))
                        items.Add(name, item = create());
                    return item;
                }
            }
        }
    }

    public class EffectParameterCollection : EffectNamedCollection<EffectParameter>
    {
        internal EffectParameterCollection() : base(() => new EffectParameter()) { }
    }

    public class EffectTechniqueCollection : EffectNamedCollection<EffectTechnique>
    {
        internal EffectTechniqueCollection() : base(() => new EffectTechnique()) { }
    }

    /// <summary>Keeps the last value set.</summary>
    public class EffectParameter
    {
        internal object Value;

        internal EffectParameter() { }

        public void SetValue(bool value) { Value = value; }
        public void SetValue(int value) { Value = value; }
        public void SetValue(float value) { Value = value; }
        public void SetValue(Vector2 value) { Value = value; }
        public void SetValue(Vector3 value) { Value = value; }
        public void SetValue(Vector4 value) { Value = value; }
        public void SetValue(Matrix value) { Value = value; }
        public void SetValue(Matrix[] value) { Value = value; }
        public void SetValue(Vector4[] value) { Value = value; }
        public void SetValue(float[] value) { Value = value; }
        public void SetValue(int[] value) { Value = value; }
        public void SetValue(Texture value) { Value = value; }
    }

    /// <summary>A technique with a single pass, Passes[0].</summary>
    public class EffectTechnique
    {
        internal EffectTechnique()
        {
            Passes = new EffectPassCollection();
        }

        public EffectPassCollection Passes { get; private set; }
    }

    public class EffectPassCollection : IEnumerable<EffectPass>
    {
        private readonly EffectPass[] passes = { new EffectPass() };

        internal EffectPassCollection() { }

        public EffectPass this[int index] { get { return passes[index]; } }

        public IEnumerator<EffectPass> GetEnumerator() { return ((IEnumerable<EffectPass>)passes).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return passes.GetEnumerator(); }
    }

    public class EffectPass
    {
        internal EffectPass() { }

        /// <summary>
        /// Applies nothing, unlike XNA, where beginning a pass sets the device's shaders and render
        /// states for that pass.
        /// </summary>
        public void Begin() { }
        public void End() { }
    }
}

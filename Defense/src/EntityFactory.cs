/*
 * A process-wide registry that maps type names to a creation delegate and an optional model. Get
 * calls the registered delegate with the stored model, or null when none is stored, then sets the
 * new entity's Parent. Every method locks on the singleton, so registration and lookup from
 * different threads do not interleave.
 */
using System.Collections.Generic;
using ZalteRo;

namespace Defense
{
    /// <summary>
    /// Enemy.Create has this shape, so constructors can be registered by method group.
    /// </summary>
    public delegate IEntity CreateHandler(ArticulatedModel model);

    public sealed class EntityFactory
    {
        static readonly EntityFactory instance = new EntityFactory();

        public static EntityFactory Instance
        {
            get
            {
                return instance;
            }
        }
        Dictionary<string, ArticulatedModel> models = new Dictionary<string,ArticulatedModel>();
        Dictionary<string, CreateHandler> creationHandlers = new Dictionary<string,CreateHandler>();

        private EntityFactory()
        {

        }
          
        /// <summary>
        /// Registering a name again replaces the earlier entry. A null handler or null model leaves
        /// that part of the entry unchanged, so the two can be registered separately.
        /// </summary>
        public void AddType(string name, CreateHandler creationHandler, ArticulatedModel model)
        {
            lock (instance)
            {
                if (creationHandler != null)
                {
                    if (creationHandlers.ContainsKey(name))
                    {
                        creationHandlers.Remove(name);
                    }

                    creationHandlers.Add(name, creationHandler);
                }

                if (model != null)
                {
                    if (models.ContainsKey(name))
                    {
                        models.Remove(name);
                    }

                    models.Add(name, model);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name. Every entity made under one name receives the same
        /// model instance.
        /// </summary>
        public IEntity Get(string name, IEntity parent = null)
        {
            lock (instance)
            {
                if (creationHandlers.ContainsKey(name))
                {
                    ArticulatedModel model = null;

                    if (models.ContainsKey(name))
                    {
                        model = models[name];
                    }

                    IEntity entity = creationHandlers[name](model);
                    entity.Parent = parent;

                    return entity;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the stored model, or null when the name has no model.
        /// </summary>
        public ArticulatedModel GetModel(string name)
        {
            lock (instance)
            {
                if (models.ContainsKey(name))
                {
                    return models[name];
                }

                return null;
            }
        }
    }
}

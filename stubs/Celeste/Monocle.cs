// Stand-in for Monocle, Celeste's engine: entities with a box, components and a scene that runs frames. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Entity
    {
        public Vector2 Position;
        public float Width = 8, Height = 8;
        public int Depth;
        public Scene Scene;
        public List<Component> Components = new();

        public Entity(Vector2 position, params Component[] components)
        {
            Position = position;
            foreach (Component component in components)
            {
                Add(component);
            }
        }

        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public T Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public bool CollideCheck(Entity other) => other != this
            && Position.X < other.Position.X + other.Width && other.Position.X < Position.X + Width
            && Position.Y < other.Position.Y + other.Height && other.Position.Y < Position.Y + Height;

        public bool CollideCheck<T>() where T : Entity => Scene.Entities.OfType<T>().Any(CollideCheck);

        public virtual void Update()
        {
            foreach (Component component in Components.ToArray())
            {
                component.Update();
            }
        }

        public void RemoveSelf() => Scene?.Remove(this);
    }

    public class Component
    {
        public Entity Entity;
        public Scene Scene => Entity?.Scene;

        public virtual void Update()
        {
        }
    }

    public class Sprite : Component
    {
        public Vector2 Scale = Vector2.One;
    }

    public class Scene
    {
        public const float DeltaTime = 1f / 60f;
        public float TimeActive;
        public List<Entity> Entities = new();

        /// <summary>
        /// Adds and removes take effect at once here. Monocle queues them until the scene next
        /// updates its entity lists.
        /// </summary>
        public void Add(Entity entity)
        {
            Entities.Add(entity);
            entity.Scene = this;
        }

        public void Remove(Entity entity)
        {
            Entities.Remove(entity);
            entity.Scene = null;
        }

        // One frame: every entity still in the scene updates once.
        public virtual void Update()
        {
            // The time step is a fixed sixtieth of a second here, where Monocle uses the engine's
            // frame delta.
            TimeActive += DeltaTime;
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Scene == this) entity.Update();
            }
        }

        public bool OnInterval(float interval) => (int)((TimeActive - DeltaTime) / interval) < (int)(TimeActive / interval);
    }

    public static class Calc
    {
        public static Vector2 Approach(Vector2 value, Vector2 target, float maxMove)
        {
            Vector2 difference = target - value;
            if (difference.Length() <= maxMove) return target;
            difference.Normalize();
            return value + difference * maxMove;
        }

        public static int Range(Random random, int min, int max) => random.Next(min, max);
    }
}

// Stand-in for Unity's Entities packages, written from the game's calls: Unity.Entities (Entity, World,
// EntityManager, DynamicBuffer, LinkedEntityGroup, the component interfaces), Unity.Transforms (LocalTransform, Parent) and
// Unity.Rendering (DisableRendering). Real where the game reads back what it sets: a World keeps its entities and
// each entity's components and buffers; Instantiate copies an entity with its linked group, as Unity does. Nothing
// is rendered and no systems run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface IBufferElementData { }

    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public static bool operator ==(Entity lhs, Entity rhs) => lhs.Index == rhs.Index && lhs.Version == rhs.Version;
        public static bool operator !=(Entity lhs, Entity rhs) => !(lhs == rhs);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => Index;
        public int CompareTo(Entity other) => Index - other.Index;
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    /// <summary>Marks an entity as a prefab: instances are made without it.</summary>
    public struct Prefab : IComponentData { }

    /// <summary>Marks an entity as disabled (EntityManager.SetEnabled).</summary>
    public struct Disabled : IComponentData { }

    /// <summary>The entities made and destroyed together with the one holding this buffer (its first element is itself).</summary>
    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;
        public static implicit operator LinkedEntityGroup(Entity e) => new LinkedEntityGroup { Value = e };
    }

    /// <summary>An entity's buffer of elements: every copy of the struct sees the same elements.</summary>
    public struct DynamicBuffer<T> : IEnumerable<T> where T : struct
    {
        private readonly List<T> m_List;

        internal DynamicBuffer(List<T> list) { m_List = list; }

        public int Length
        {
            get => m_List.Count;
            set
            {
                if (value < m_List.Count) m_List.RemoveRange(value, m_List.Count - value);
                while (m_List.Count < value) m_List.Add(default);
            }
        }

        public T this[int index]
        {
            get => m_List[index];
            set => m_List[index] = value;
        }

        public int Add(T elem)
        {
            m_List.Add(elem);
            return m_List.Count - 1;
        }

        public IEnumerator<T> GetEnumerator() => m_List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class World : IDisposable
    {
        private static World s_Default;
        private static bool s_Bootstrapped;

        internal readonly EntityStore m_Store;

        public World(string name)
        {
            Name = name;
            m_Store = new EntityStore(this);
        }

        /// <summary>The world Unity's bootstrap makes before the first scene: made on first use here.</summary>
        public static World DefaultGameObjectInjectionWorld
        {
            get
            {
                if (!s_Bootstrapped)
                {
                    s_Bootstrapped = true;
                    s_Default = new World("Default World");
                }
                return s_Default;
            }
            set
            {
                s_Bootstrapped = true;
                s_Default = value;
            }
        }

        public string Name { get; }
        public bool IsCreated => !m_Store.m_Disposed;
        public EntityManager EntityManager => new EntityManager(m_Store);

        public void Dispose()
        {
            m_Store.Dispose();
            if (s_Default == this) s_Default = null;
        }

        public override string ToString() => Name;
    }

    /// <summary>A world's entities: per entity, its version and its components by type (buffers as lists).</summary>
    internal sealed class EntityStore
    {
        internal sealed class Slot
        {
            public int Version;
            public bool Alive;
            public readonly Dictionary<Type, object> Components = new Dictionary<Type, object>();
        }

        internal readonly World m_World;
        internal readonly List<Slot> m_Slots = new List<Slot>();
        internal readonly Stack<int> m_Free = new Stack<int>();
        internal bool m_Disposed;

        public EntityStore(World world) { m_World = world; }

        public void Dispose()
        {
            m_Slots.Clear();
            m_Free.Clear();
            m_Disposed = true;
        }

        public Entity Create()
        {
            if (m_Disposed) throw new ObjectDisposedException(m_World.Name);
            int index;
            if (m_Free.Count > 0)
            {
                index = m_Free.Pop();
            }
            else
            {
                index = m_Slots.Count;
                m_Slots.Add(new Slot());
            }
            Slot slot = m_Slots[index];
            slot.Version++;
            slot.Alive = true;
            return new Entity { Index = index, Version = slot.Version };
        }

        public bool Exists(Entity e) =>
            !m_Disposed && e.Index >= 0 && e.Index < m_Slots.Count && m_Slots[e.Index].Alive && m_Slots[e.Index].Version == e.Version;

        public Slot Get(Entity e)
        {
            if (!Exists(e)) throw new ArgumentException($"The entity {e} does not exist.");
            return m_Slots[e.Index];
        }
    }

    public struct EntityManager : IEquatable<EntityManager>
    {
        private readonly EntityStore m_Store;

        internal EntityManager(EntityStore store) { m_Store = store; }

        public Entity CreateEntity() => m_Store.Create();

        public bool Exists(Entity entity) => m_Store.Exists(entity);

        public bool HasComponent<T>(Entity entity) => m_Store.Get(entity).Components.ContainsKey(typeof(T));

        /// <summary>Adds the component with its default value (an empty buffer for a buffer element type).</summary>
        public bool AddComponent<T>(Entity entity) where T : struct
        {
            Dictionary<Type, object> components = m_Store.Get(entity).Components;
            if (components.ContainsKey(typeof(T))) return false;
            components[typeof(T)] = typeof(IBufferElementData).IsAssignableFrom(typeof(T)) ? new List<T>() : default(T);
            return true;
        }

        public bool AddComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Dictionary<Type, object> components = m_Store.Get(entity).Components;
            bool added = !components.ContainsKey(typeof(T));
            components[typeof(T)] = componentData;
            return added;
        }

        public bool RemoveComponent<T>(Entity entity) => m_Store.Get(entity).Components.Remove(typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData
        {
            if (!m_Store.Get(entity).Components.TryGetValue(typeof(T), out object value))
                throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");
            return (T)value;
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Dictionary<Type, object> components = m_Store.Get(entity).Components;
            if (!components.ContainsKey(typeof(T)))
                throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");
            components[typeof(T)] = componentData;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var list = new List<T>();
            m_Store.Get(entity).Components[typeof(T)] = list;
            return new DynamicBuffer<T>(list);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct, IBufferElementData
        {
            if (!m_Store.Get(entity).Components.TryGetValue(typeof(T), out object list))
                throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");
            return new DynamicBuffer<T>((List<T>)list);
        }

        /// <summary>Enables or disables the entity and every entity of its linked group.</summary>
        public void SetEnabled(Entity entity, bool enabled)
        {
            var targets = new List<Entity> { entity };
            if (HasComponent<LinkedEntityGroup>(entity))
                foreach (LinkedEntityGroup linked in GetBuffer<LinkedEntityGroup>(entity))
                    if (linked.Value != entity && Exists(linked.Value)) targets.Add(linked.Value);
            foreach (Entity e in targets)
            {
                if (enabled) RemoveComponent<Disabled>(e);
                else AddComponent<Disabled>(e);
            }
        }

        /// <summary>A copy of the entity, and of every entity of its linked group, with the references among them
        /// pointing at the copies and without the Prefab tag.</summary>
        public Entity Instantiate(Entity srcEntity)
        {
            var sources = new List<Entity> { srcEntity };
            if (HasComponent<LinkedEntityGroup>(srcEntity))
                foreach (LinkedEntityGroup linked in GetBuffer<LinkedEntityGroup>(srcEntity))
                    if (!sources.Contains(linked.Value) && Exists(linked.Value)) sources.Add(linked.Value);

            var map = new Dictionary<Entity, Entity>();
            foreach (Entity source in sources) map[source] = m_Store.Create();

            foreach (Entity source in sources)
            {
                Dictionary<Type, object> to = m_Store.Get(map[source]).Components;
                foreach (KeyValuePair<Type, object> component in m_Store.Get(source).Components)
                {
                    if (component.Key == typeof(Prefab)) continue;
                    to[component.Key] = Remap(Copy(component.Value), map);
                }
            }
            return map[srcEntity];
        }

        private static object Copy(object value) =>
            value is IList list ? Activator.CreateInstance(list.GetType(), list) : RuntimeHelpers.GetObjectValue(value);

        /// <summary>Points the Entity fields of a component (or of each element of a buffer) at their copies.</summary>
        private static object Remap(object value, Dictionary<Entity, Entity> map)
        {
            if (value is IList list)
            {
                for (int i = 0; i < list.Count; i++) list[i] = Remap(list[i], map);
                return list;
            }
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.FieldType == typeof(Entity) && map.TryGetValue((Entity)field.GetValue(value), out Entity copy))
                    field.SetValue(value, copy);
            return value;
        }

        public bool Equals(EntityManager other) => ReferenceEquals(m_Store, other.m_Store);
        public override bool Equals(object obj) => obj is EntityManager other && Equals(other);
        public override int GetHashCode() => m_Store == null ? 0 : m_Store.GetHashCode();
    }
}

namespace Unity.Transforms
{
    public struct LocalTransform : Unity.Entities.IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static LocalTransform FromPositionRotation(float3 position, quaternion rotation) =>
            new LocalTransform { Position = position, Scale = 1f, Rotation = rotation };

        public override string ToString() => $"PositionRotationScale(({Position.x}, {Position.y}, {Position.z}), ({Rotation.value.x}, {Rotation.value.y}, {Rotation.value.z}, {Rotation.value.w}), {Scale})";
    }

    /// <summary>The entity whose space an entity's LocalTransform is in.</summary>
    public struct Parent : Unity.Entities.IComponentData
    {
        public Unity.Entities.Entity Value;
    }
}

namespace Unity.Rendering
{
    /// <summary>Keeps an entity from being drawn.</summary>
    public struct DisableRendering : Unity.Entities.IComponentData { }
}

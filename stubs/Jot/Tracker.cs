// Stand-in for the Jot library (not served by the package registry): the tracker that applies
// stored property values to objects and persists them again when a chosen event fires.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jot.Storage;
using Newtonsoft.Json.Linq;

namespace Jot
{
    public class Tracker
    {
        private const BindingFlags EventFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly IStore _store;
        private readonly Dictionary<Type, ITrackingConfiguration> _configurations = new Dictionary<Type, ITrackingConfiguration>();
        private readonly ConditionalWeakTable<object, List<Action>> _unsubscribers = new ConditionalWeakTable<object, List<Action>>();

        public Tracker(IStore store)
        {
            _store = store;
        }

        /// <summary>Returns the one configuration for T, creating it on first use.</summary>
        public TrackingConfiguration<T> Configure<T>()
        {
            if (!_configurations.TryGetValue(typeof(T), out ITrackingConfiguration configuration))
            {
                configuration = new TrackingConfiguration<T>();
                _configurations[typeof(T)] = configuration;
            }
            return (TrackingConfiguration<T>)configuration;
        }

        /// <summary>Applies the stored values to the target, then hooks its persist and stop events.</summary>
        public void Track(object target)
        {
            List<ITrackingConfiguration> configurations = GetConfigurations(target);
            IDictionary<string, object> data = _store.GetData(GetId(target, configurations));
            if (data != null)
            {
                foreach (TrackedProperty property in configurations.SelectMany(c => c.TrackedProperties))
                {
                    if (data.TryGetValue(property.Key, out object stored))
                    {
                        property.SetValue(target, ConvertStored(stored, property.Type));
                    }
                }
            }

            StopTracking(target);
            List<Action> unsubscribers = _unsubscribers.GetOrCreateValue(target);
            foreach (string eventName in configurations.SelectMany(c => c.PersistEvents).Distinct())
            {
                unsubscribers.Add(Subscribe(target, eventName, () => Persist(target)));
            }
            foreach (string eventName in configurations.SelectMany(c => c.StopTrackingEvents).Distinct())
            {
                unsubscribers.Add(Subscribe(target, eventName, () => StopTracking(target)));
            }
        }

        /// <summary>Writes the target's current values now; cancelled properties keep their stored value.</summary>
        public void Persist(object target)
        {
            List<ITrackingConfiguration> configurations = GetConfigurations(target);
            string id = GetId(target, configurations);
            IDictionary<string, object> data = _store.GetData(id) ?? new Dictionary<string, object>();
            foreach (ITrackingConfiguration configuration in configurations)
            {
                foreach (TrackedProperty property in configuration.TrackedProperties)
                {
                    PropertyOperationData operation = new PropertyOperationData
                    {
                        Property = property.Key,
                        Value = property.GetValue(target)
                    };
                    configuration.OnPersisting(target, operation);
                    if (!operation.Cancel)
                    {
                        data[property.Key] = operation.Value;
                    }
                }
            }
            _store.SetData(id, data);
        }

        internal void StopTracking(object target)
        {
            if (_unsubscribers.TryGetValue(target, out List<Action> unsubscribers))
            {
                foreach (Action unsubscribe in unsubscribers)
                {
                    unsubscribe();
                }
                _unsubscribers.Remove(target);
            }
        }

        /// <summary>The configurations whose type is the target's type or a base of it, base types first.</summary>
        private List<ITrackingConfiguration> GetConfigurations(object target)
        {
            List<ITrackingConfiguration> result = new List<ITrackingConfiguration>();
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                if (_configurations.TryGetValue(type, out ITrackingConfiguration configuration))
                {
                    result.Insert(0, configuration);
                }
            }
            return result;
        }

        /// <summary>The id from the most derived configuration that has one, else the type name.</summary>
        private static string GetId(object target, List<ITrackingConfiguration> configurations)
        {
            ITrackingConfiguration withId = configurations.LastOrDefault(c => c.HasId);
            return withId != null ? withId.GetId(target) : target.GetType().Name;
        }

        private static object ConvertStored(object stored, Type type)
        {
            if (stored == null)
            {
                return null;
            }
            return stored is JToken token ? token.ToObject(type) : JToken.FromObject(stored).ToObject(type);
        }

        /// <summary>Hooks any event, whatever its delegate type, to the action; returns the unhook.</summary>
        private static Action Subscribe(object target, string eventName, Action action)
        {
            EventInfo eventInfo = target.GetType().GetEvent(eventName, EventFlags)
                ?? throw new ArgumentException($"{target.GetType()} has no event {eventName}.");
            ParameterExpression[] parameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name))
                .ToArray();
            Delegate handler = Expression.Lambda(
                    eventInfo.EventHandlerType,
                    Expression.Invoke(Expression.Constant(action), Array.Empty<Expression>()),
                    parameters)
                .Compile();

            MethodInfo add = eventInfo.GetAddMethod(true);
            MethodInfo remove = eventInfo.GetRemoveMethod(true);
            add.Invoke(target, new object[] { handler });
            return () => remove.Invoke(target, new object[] { handler });
        }
    }
}

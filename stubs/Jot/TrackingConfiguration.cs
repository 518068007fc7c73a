// Stand-in for the Jot library (not served by the package registry): the per-type tracking
// configuration (id, tracked property paths, persist/stop events, persisting hooks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Jot
{
    /// <summary>Passed to WhenPersistingProperty handlers; setting Cancel keeps the stored value.</summary>
    public class PropertyOperationData
    {
        public string Property { get; set; }
        public object Value { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>One tracked member path below the target, such as "checkBox1.Checked".</summary>
    internal sealed class TrackedProperty
    {
        private readonly MemberInfo[] _path;

        public TrackedProperty(MemberInfo[] path)
        {
            _path = path;
            Key = string.Join(".", path.Select(m => m.Name));
        }

        public string Key { get; }

        public Type Type => GetMemberType(_path[_path.Length - 1]);

        public object GetValue(object target)
        {
            object current = target;
            foreach (MemberInfo member in _path)
            {
                if (current == null)
                {
                    return null;
                }
                current = Read(member, current);
            }
            return current;
        }

        public void SetValue(object target, object value)
        {
            object parent = target;
            for (int i = 0; i < _path.Length - 1 && parent != null; i++)
            {
                parent = Read(_path[i], parent);
            }
            if (parent == null)
            {
                return;
            }

            MemberInfo last = _path[_path.Length - 1];
            if (last is FieldInfo field)
            {
                field.SetValue(parent, value);
            }
            else
            {
                ((PropertyInfo)last).SetValue(parent, value);
            }
        }

        private static object Read(MemberInfo member, object obj) =>
            member is FieldInfo field ? field.GetValue(obj) : ((PropertyInfo)member).GetValue(obj);

        private static Type GetMemberType(MemberInfo member) =>
            member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;
    }

    /// <summary>The untyped view of a configuration that the Tracker works with.</summary>
    internal interface ITrackingConfiguration
    {
        Type TargetType { get; }
        bool HasId { get; }
        string GetId(object target);
        IReadOnlyList<TrackedProperty> TrackedProperties { get; }
        IReadOnlyList<string> PersistEvents { get; }
        IReadOnlyList<string> StopTrackingEvents { get; }
        void OnPersisting(object target, PropertyOperationData data);
    }

    public class TrackingConfiguration<T> : ITrackingConfiguration
    {
        private readonly List<TrackedProperty> _properties = new List<TrackedProperty>();
        private readonly List<string> _persistEvents = new List<string>();
        private readonly List<string> _stopEvents = new List<string>();
        private readonly List<Action<T, PropertyOperationData>> _persistingHandlers = new List<Action<T, PropertyOperationData>>();
        private Func<T, string> _idFunc;
        private object _namespace;

        internal TrackingConfiguration()
        {
        }

        /// <summary>The stored id becomes idFunc(target) followed by @namespace.ToString().</summary>
        public TrackingConfiguration<T> Id(Func<T, string> idFunc, object @namespace = null)
        {
            _idFunc = idFunc;
            _namespace = @namespace;
            return this;
        }

        /// <summary>
        /// Adds the members of an anonymous-object projection such as
        /// <c>f => new { f.Height, f.checkBox1.Checked }</c>; a single member (<c>f => f.Height</c>) also works.
        /// </summary>
        public TrackingConfiguration<T> Properties(Expression<Func<T, object>> projection)
        {
            Expression body = StripConvert(projection.Body);
            IEnumerable<Expression> members = body is NewExpression newExpression
                ? newExpression.Arguments
                : new[] { body };

            foreach (Expression member in members)
            {
                TrackedProperty property = new TrackedProperty(GetPath(StripConvert(member), projection.Parameters[0]));
                _properties.RemoveAll(p => p.Key == property.Key);
                _properties.Add(property);
            }
            return this;
        }

        public TrackingConfiguration<T> PersistOn(string eventName)
        {
            _persistEvents.Add(eventName);
            return this;
        }

        public TrackingConfiguration<T> StopTrackingOn(string eventName)
        {
            _stopEvents.Add(eventName);
            return this;
        }

        /// <summary>Called for each of this configuration's properties before it is persisted.</summary>
        public TrackingConfiguration<T> WhenPersistingProperty(Action<T, PropertyOperationData> handler)
        {
            _persistingHandlers.Add(handler);
            return this;
        }

        Type ITrackingConfiguration.TargetType => typeof(T);
        bool ITrackingConfiguration.HasId => _idFunc != null;
        string ITrackingConfiguration.GetId(object target) => _idFunc((T)target) + _namespace;
        IReadOnlyList<TrackedProperty> ITrackingConfiguration.TrackedProperties => _properties;
        IReadOnlyList<string> ITrackingConfiguration.PersistEvents => _persistEvents;
        IReadOnlyList<string> ITrackingConfiguration.StopTrackingEvents => _stopEvents;

        void ITrackingConfiguration.OnPersisting(object target, PropertyOperationData data)
        {
            foreach (Action<T, PropertyOperationData> handler in _persistingHandlers)
            {
                handler((T)target, data);
            }
        }

        private static Expression StripConvert(Expression expression)
        {
            while (expression is UnaryExpression unary &&
                   (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
            {
                expression = unary.Operand;
            }
            return expression;
        }

        private static MemberInfo[] GetPath(Expression expression, ParameterExpression parameter)
        {
            List<MemberInfo> path = new List<MemberInfo>();
            while (expression is MemberExpression member)
            {
                path.Insert(0, member.Member);
                expression = StripConvert(member.Expression);
            }
            if (expression != parameter || path.Count == 0)
            {
                throw new ArgumentException("Tracked properties must be member paths of the lambda parameter: " + expression);
            }
            return path.ToArray();
        }
    }
}

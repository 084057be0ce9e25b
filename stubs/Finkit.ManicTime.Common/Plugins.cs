// Stand-in for the host's plug-in loading and its object container (the host program is not part
// of this project): one container serves IServiceRegistry, IServiceLocator and IObjectBuilder.
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>() where T : class;

        void RegisterInstance<T>(T instance) where T : class;
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>() where T : class;
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    /// <summary>A value handed to the constructor parameter of the given type instead of a service.</summary>
    public class ConstructorParameter
    {
        public ConstructorParameter(Type type, object value)
        {
            Type = type;
            Value = value;
        }

        public Type Type { get; }
        public object Value { get; }
    }

    public interface IObjectBuilder
    {
        T Build<T>(params ConstructorParameter[] parameters);
    }

    /// <summary>
    /// Services are kept in registration order; a type asked for and not registered is built by
    /// constructor injection (its widest constructor) and kept when it was registered by type only.
    /// </summary>
    public class ServiceContainer : Shared.Plugins.IServiceRegistry, Shared.Ioc.IServiceLocator, IObjectBuilder
    {
        private readonly Dictionary<Type, List<object>> _instances = new();
        private readonly HashSet<Type> _lazy = new();
        private readonly object _lock = new();

        public ServiceContainer()
        {
            RegisterInstance<Shared.Plugins.IServiceRegistry>(this);
            RegisterInstance<Shared.Ioc.IServiceLocator>(this);
            RegisterInstance<IObjectBuilder>(this);
        }

        public void RegisterInstance<T>() where T : class
        {
            lock (_lock)
                _lazy.Add(typeof(T));
        }

        public void RegisterInstance<T>(T instance) where T : class
        {
            lock (_lock)
            {
                if (!_instances.TryGetValue(typeof(T), out var list))
                    _instances[typeof(T)] = list = new List<object>();
                list.Add(instance);
            }
        }

        public T GetInstance<T>() where T : class => (T)Resolve(typeof(T));

        public IEnumerable<T> GetAllInstances<T>()
        {
            lock (_lock)
                return _instances.TryGetValue(typeof(T), out var list) ? list.Cast<T>().ToArray() : Array.Empty<T>();
        }

        public T Build<T>(params ConstructorParameter[] parameters) => (T)Build(typeof(T), parameters);

        private object Resolve(Type type)
        {
            lock (_lock)
            {
                if (_instances.TryGetValue(type, out var list))
                    return list[0];
                var instance = Build(type, Array.Empty<ConstructorParameter>());
                if (_lazy.Contains(type))
                    _instances[type] = new List<object> { instance };
                return instance;
            }
        }

        /// <summary>A service, or a class that can be built; values such as strings and dates are never made up.</summary>
        private bool CanResolve(Type type) =>
            _instances.ContainsKey(type) || _lazy.Contains(type) ||
            (type.IsClass && !type.IsAbstract && !type.IsArray && type.Assembly != typeof(object).Assembly);

        public object Build(Type type, params ConstructorParameter[] parameters)
        {
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException($"No service registered for {type.FullName}.");
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
                .First(c => c.GetParameters().All(p => parameters.Any(g => g.Type == p.ParameterType) || CanResolve(p.ParameterType)));
            var arguments = constructor.GetParameters()
                .Select(p => parameters.FirstOrDefault(c => c.Type == p.ParameterType)?.Value ?? Resolve(p.ParameterType))
                .ToArray();
            return constructor.Invoke(arguments);
        }
    }
}

namespace Finkit.ManicTime.Plugins
{
    /// <summary>What the host tells a plug-in about itself: its name and the folder of its files.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string contentDir)
        {
            Spec = spec;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string ContentDir { get; }
    }
}

// Stand-in for the Svelto IoC, context and ticker framework, which can't be had here: the
// interfaces the game's classes implement and a small container that injects [Inject] properties.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Svelto.IoC
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }

    public interface IInitialize
    {
        void OnDependenciesInjected();
    }

    public class Container
    {
        readonly Dictionary<Type, object> _bound = new Dictionary<Type, object>();
        readonly List<object> _injected = new List<object>();

        public void Bind<T>(T instance)
        {
            _bound[typeof(T)] = instance;
        }

        /// <summary>
        /// Fills each [Inject] property of target that has a bound instance of its type, then
        /// calls OnDependenciesInjected.
        /// </summary>
        public T Inject<T>(T target)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object instance;
                if (property.IsDefined(typeof(InjectAttribute)) && _bound.TryGetValue(property.PropertyType, out instance))
                {
                    property.SetValue(target, instance);
                }
            }
            _injected.Add(target);
            IInitialize initialize = target as IInitialize;
            if (initialize != null) initialize.OnDependenciesInjected();
            return target;
        }

        /// <summary>
        /// Tears the framework down: OnFrameworkDestroyed on each injected object that waits for it.
        /// </summary>
        public void Destroy()
        {
            foreach (object target in _injected)
            {
                Context.IWaitForFrameworkDestruction waiting = target as Context.IWaitForFrameworkDestruction;
                if (waiting != null) waiting.OnFrameworkDestroyed();
            }
            _injected.Clear();
        }
    }
}

namespace Svelto.Context
{
    public interface IWaitForFrameworkDestruction
    {
        void OnFrameworkDestroyed();
    }
}

namespace Svelto.Ticker
{
    public interface ITickable
    {
        void Tick(float deltaSec);
    }
}

// Stand-in for the host framework: the service registry and the event broker (Intel.Composite.Interface).
using System;
using System.Collections.Generic;

namespace Intel.Composite.Interface
{
    /// <summary>The host's service locator.</summary>
    public interface IServiceRegistry
    {
        T GetService<T>();
    }

    /// <summary>Keeps one event object per type, and one per type and discriminator.</summary>
    public interface IEventBroker
    {
        TEvent GetEvent<TEvent>();
        TEvent GetEventByDiscriminatorInstance<TEvent, TDiscriminator>(TDiscriminator discriminator);
    }

    /// <summary>Base of the host's events; delivery is synchronous on the publishing thread.</summary>
    public class CompositeEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _handlers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
        }

        public void Unsubscribe(Action<TPayload> handler)
        {
            lock (_handlers)
            {
                _handlers.Remove(handler);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.ToArray();
            }
            foreach (Action<TPayload> handler in handlers)
            {
                handler(payload);
            }
        }
    }

    /// <summary>The registry the stand-in platform fills with its services.</summary>
    public class ServiceRegistry : IServiceRegistry
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Register<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            object service;
            return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }

    public class EventBroker : IEventBroker
    {
        private readonly Dictionary<object, object> _events = new Dictionary<object, object>();

        public TEvent GetEvent<TEvent>()
        {
            return _Get<TEvent>(typeof(TEvent));
        }

        public TEvent GetEventByDiscriminatorInstance<TEvent, TDiscriminator>(TDiscriminator discriminator)
        {
            return _Get<TEvent>(Tuple.Create(typeof(TEvent), (object)discriminator));
        }

        private TEvent _Get<TEvent>(object key)
        {
            lock (_events)
            {
                object ev;
                if (!_events.TryGetValue(key, out ev))
                {
                    ev = Activator.CreateInstance<TEvent>();
                    _events.Add(key, ev);
                }
                return (TEvent)ev;
            }
        }
    }
}

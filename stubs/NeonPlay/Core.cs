// Small working replacement, written from its callers, of the framework's core: managers and their
// start-up, asynchronous operations, logging, collections, data managers and localisation types.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NeonPlay
{
    public abstract class Manager : MonoBehaviour
    {
        public Initialiser Initialiser { get; internal set; }

        protected internal virtual void OnRegister()
        {
        }

        protected internal virtual void OnInitialise()
        {
        }
    }

    /// <summary>
    /// Holds one manager per type. A subclass acquires its managers in Awake before calling the base
    /// Awake, which initialises every manager registered so far; later ones are initialised at once.
    /// </summary>
    public abstract class Initialiser : MonoBehaviour
    {
        private readonly Dictionary<Type, Manager> managerMap = new Dictionary<Type, Manager>();
        private readonly List<Manager> registeredList = new List<Manager>();
        private bool started;

        public T AcquireManager<T>() where T : Manager, new()
        {
            Manager manager;
            if (!managerMap.TryGetValue(typeof(T), out manager))
            {
                manager = new GameObject(typeof(T).Name).AddComponent<T>();
                managerMap.Add(typeof(T), manager);
                manager.Initialiser = this;
                manager.OnRegister();

                if (started)
                {
                    manager.OnInitialise();
                }
                else
                {
                    registeredList.Add(manager);
                }
            }

            return (T)manager;
        }

        protected override void Awake()
        {
            base.Awake();

            // Managers acquired while initialising join the list and are initialised in turn.
            for (int i = 0; i < registeredList.Count; i++)
            {
                registeredList[i].OnInitialise();
            }

            started = true;
        }
    }

    public class AsynchronousOperation<T>
    {
        private readonly Action<T> onComplete;
        private readonly Action<string> onFailed;

        public AsynchronousOperation(Action<T> onComplete, Action<string> onFailed = null)
        {
            this.onComplete = onComplete;
            this.onFailed = onFailed;
        }

        public virtual void Complete(T result)
        {
            if (onComplete != null)
            {
                onComplete(result);
            }
        }

        public virtual void OnFailed(string error)
        {
            Debug.LogError(error);

            if (onFailed != null)
            {
                onFailed(error);
            }
        }
    }

    public class DefaultAsynchronousOperation : AsynchronousOperation<object>
    {
        public DefaultAsynchronousOperation(Action onComplete)
            : base(result => onComplete())
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class ApplicationHelper
    {
        public static string BundleIdentifier
        {
            get { return Application.identifier; }
        }
    }

    public static class RuntimeConfiguration
    {
        public enum Orientation
        {
            Portrait,
            Landscape
        }
    }
}

namespace NeonPlay.Collections.Generic
{
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }

    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
    }
}

namespace NeonPlay.DataManagement
{
    public abstract class BaseDataManager : Manager
    {
    }
}

namespace NeonPlay.Localisation
{
    using NeonPlay.Collections.Generic;

    public interface ILocalisationConverter
    {
        string LanguageCode { get; }

        string ConvertLocalisationText(string key);
    }

    /// <summary>Key → language code → text.</summary>
    public class LocalisationDataStorage
    {
        public Dictionary<string, Dictionary<string, string>> Map;
    }
}

/*
 * Keeps two maps, each guarded by its own lock object: enum endpoint types to their
 * configurations, and string keys to configuration callbacks. GetHttpEndpoint turns a registered
 * type into a full address by prefixing BaseUrl, and gives null for an unregistered type.
 * UpdateConfigurations takes an incoming dynamic message and hands each registered key's section
 * to that key's callback. Console endpoints go to the Messenger singleton instead of this map, and
 * the Wrap helpers only forward to JsonPayloadWrapper.
 */
using Tallavel.Exceptions;
using System;
using System.Collections.Generic;
using Tallavel.Storage;
using Tallavel.Utilities.JSON;
using Newtonsoft.Json;

namespace Tallavel.Utilities.Api
{
    /// <summary>
    /// Manages endpoint types and statuses
    /// </summary>
    public class ApiTypeManager
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private static ApiTypeManager _default;
        private string _baseUrl;

        public object EndpointsSyncLock { get; } = new object();
        public object ConfigurationListenersSyncLock { get; } = new object();

        public static ApiTypeManager Default
        {
            get
            {
                // Built on first access with no base url, so this instance always takes its base
                // url from GlobalStore unless BaseUrl is set later.
                return _default ?? (_default = new ApiTypeManager());
            }
        }

        public string BaseUrl
        {
            get
            {
                // GlobalStore is read on every call while no explicit value is set, so a change
                // there shows up in later endpoint addresses; setting null restores that fallback.
                return _baseUrl ?? GlobalStore.Instance.BaseUrl;
            }
            set
            {
                _baseUrl = value;
            }
        }

        /// <summary>
        /// Gets the map of types to endpoint names
        /// </summary>
        public IDictionary<Enum, ApiEndpointConfiguration> Types { get; private set; }
        /// <summary>
        /// Gets the map of listeners for configuration changes
        /// </summary>
        public IDictionary<string, Action<dynamic>> ConfigurationListeners { get; private set; }

        public ApiTypeManager()
            : this(null)
        { }

        public ApiTypeManager(string baseUrl)
        {
            ConfigurationListeners = new Dictionary<string, Action<dynamic>>();
            Types = new Dictionary<Enum, ApiEndpointConfiguration>();
            BaseUrl = baseUrl;
        }

        public string GetHttpEndpoint(Enum type)
        {
            lock (EndpointsSyncLock)
            {
                if (!Types.ContainsKey(type))
                    return null;

                // Plain concatenation with no separator, so "base" plus "/items" gives
                // "base/items"; one of the two parts must carry the slash.
                return BaseUrl + Types[type].Endpoint;
            }
        }

        public void RegisterConfigurationListener(string key, Action<dynamic> listener)
        {
            lock (ConfigurationListenersSyncLock)
            {
                // The first listener for a key is kept; registering the same key again throws
                // rather than replacing it.
                if (!ConfigurationListeners.ContainsKey(key))
                    ConfigurationListeners.Add(key, listener);
                else
                    throw new DuplicateConfigurationListenerException(key);
            }
        }

        public void UnregisterConfigurationListener(string key)
        {
            lock (ConfigurationListenersSyncLock)
            {
                // Removing a key that was never registered does nothing.
                if (ConfigurationListeners.ContainsKey(key))
                    ConfigurationListeners.Remove(key);
            }
        }

        public bool RegisterEndpoint(ApiEndpointConfiguration endpoint)
        {
            lock (EndpointsSyncLock)
            {
                // The first configuration for a type wins; a duplicate returns false and leaves
                // the stored one unchanged.
                if (Types.ContainsKey(endpoint.Type))
                    return false;

                Types.Add(endpoint.Type, endpoint);
                return true;
            }
        }

        /// <summary>
        /// Such endpoints are never added to Types, so GetHttpEndpoint cannot resolve them.
        /// </summary>
        public bool RegisterConsoleEndpoint(Messaging.MessengerEndpoint endpoint)
        {
            return Messaging.Messenger.Instance.RegisterEndpoint(endpoint);
        }

        /// <summary>
        /// Updates all registered configuration listeners with the new payload
        /// </summary>
        /// <param name="message"></param>
        public void UpdateConfigurations(dynamic message)
        {
            // The lock is held while the callbacks run, so registration or removal from another
            // thread waits until every callback has finished.
            lock (ConfigurationListenersSyncLock)
            {
                // Only update for each of the listeners actually listening in the message
                foreach (var key in ConfigurationListeners.Keys)
                    if (message[key] != null)
                    {
                        try
                        {
                            // A failing listener is reported and logged, and the loop goes on to
                            // the remaining keys.
                            ConfigurationListeners[key](message[key]);
                        }
                        catch (Exception e)
                        {
                            TelemetryApi.Instance.SendException(e);
                            _logger.Error(e, "Error while updating configurations");
                        }
                    }
            }
        }

        /// <summary>
        /// These three members add no behavior of their own and return whatever JsonPayloadWrapper
        /// builds.
        /// </summary>
        public IDictionary<string, object> Wrap(IDictionary<string, object> payload)
        {
            return JsonPayloadWrapper.Wrap(payload);
        }

        public IDictionary<string, object> Wrapper()
        {
            return JsonPayloadWrapper.Wrapper();
        }

        public IDictionary<string, object> WrapPayload(string type, IDictionary<string, object> payload)
        {
            return JsonPayloadWrapper.WrapPayload(type, payload);
        }
    }
}

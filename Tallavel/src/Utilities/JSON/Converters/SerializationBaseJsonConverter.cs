/*
 * Routes JSON reads and writes through a fresh serializer made by JsonSerializer.CreateDefault.
 * SerializationBase types use SerializationBaseContractResolver, and other types use a plain
 * DefaultContractResolver. Because that resolver clears the contract's Converter, the inner
 * serializer handles the object by its members instead of calling back into this converter. The
 * serializer passed in by the caller is not used, so only the chosen resolver and the global
 * default settings apply. The generic subclass narrows the handled types to T.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Tallavel.Types;
using Tallavel.Utilities.JSON.ContractResolvers;

namespace Tallavel.Utilities.JSON.Converters
{
    public class SerializationBaseJsonConverter : JsonConverter
    {
        /// <summary>
        /// Both resolvers are static and shared by every converter instance. A contract resolver
        /// keeps the contracts it builds, so later calls can reuse them.
        /// </summary>
        protected internal static readonly IContractResolver
            DefaultResolver = new DefaultContractResolver();

        protected internal static readonly IContractResolver Resolver = new SerializationBaseContractResolver();

        /// <summary>
        /// Decides which types Json.NET hands to this converter. ReadJson and WriteJson then make
        /// their own IsImplementationOf test to choose the resolver.
        /// </summary>
        public override bool CanConvert( Type objectType ) { return objectType.IsImplementationOf<SerializationBase>(); }

        public override object ReadJson( JsonReader reader,
                                         Type objectType,
                                         object existingValue,
                                         JsonSerializer serializer )
        {
            if ( typeof( SerializationBase ).IsImplementationOf( objectType ) )
            {
                return JsonSerializer.CreateDefault( new JsonSerializerSettings
                {
                    ContractResolver = Resolver
                } ).Deserialize( reader, objectType );
            }

            return JsonSerializer.CreateDefault( new JsonSerializerSettings
                {
                    ContractResolver = DefaultResolver
                } )
                                 .Deserialize( reader, objectType );//allow for collection types and such to use the default
        }

        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            // A null value takes the else branch and is written by the default serializer.
            if ( value != null && typeof( SerializationBase ).IsImplementationOf( value.GetType() ) )
            {
                JsonSerializer.CreateDefault( new JsonSerializerSettings {ContractResolver = Resolver} )
                              .Serialize( writer, value );
            }
            else
            {
                JsonSerializer.CreateDefault( new JsonSerializerSettings
                        {
                            ContractResolver = DefaultResolver
                        } )
                              .Serialize( writer, value ); //allow for collection types and such to use the default
            }
        }
    }

    /// <summary>
    /// Handles only types that implement T. Values of such types go straight to the special
    /// resolver, and anything else is passed to the base class, which makes its own
    /// SerializationBase test.
    /// </summary>
    public class SerializationBaseJsonConverter<T> : SerializationBaseJsonConverter where T : SerializationBase
    {
        public override bool CanConvert( Type objectType ) { return objectType.IsImplementationOf<T>(); }

        public override object ReadJson( JsonReader reader,
                                         Type objectType,
                                         object existingValue,
                                         JsonSerializer serializer )
        {
            if ( objectType.IsImplementationOf<T>() )
            {
                return JsonSerializer.CreateDefault( new JsonSerializerSettings
                {
                    ContractResolver = Resolver
                } ).Deserialize( reader, objectType );
            }

            return base.ReadJson( reader, objectType, existingValue, serializer );//allow for collection types and such to use the default
        }

        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            if ( value != null && value.GetType().IsImplementationOf<T>() )
            {
                JsonSerializer.CreateDefault( new JsonSerializerSettings {ContractResolver = Resolver} )
                              .Serialize( writer, value );
            }
            else
            {
                //allow for collection types and such to use the default
                base.WriteJson( writer, value, serializer );
            }
        }
    }
}

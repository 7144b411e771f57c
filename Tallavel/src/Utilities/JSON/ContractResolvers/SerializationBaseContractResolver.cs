/*
 * Builds Json.NET contracts with the Converter cleared. Types that IsDictionaryType(false) accepts
 * get an array contract, and SerializationBase implementations get an object contract. Clearing
 * the Converter means a converter attached to the type is not re-entered. All other types get the
 * default contract.
 */
using System;
using Newtonsoft.Json.Serialization;
using Tallavel.Types;

namespace Tallavel.Utilities.JSON.ContractResolvers
{
    public class SerializationBaseContractResolver : DefaultContractResolver
    {
        protected override JsonContract CreateContract( Type objectType )
        {
            if ( objectType.IsDictionaryType( false ) )
            {
                JsonArrayContract arrayContract = CreateArrayContract( objectType );
                arrayContract.Converter = null;
                return arrayContract;
            }

            if ( !objectType.IsImplementationOf<SerializationBase>() )
            {
                return base.CreateContract( objectType );
            }

            JsonObjectContract contract = CreateObjectContract( objectType );
            contract.Converter = null;
            return contract;
        }
    }
}

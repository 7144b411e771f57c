using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
    public static class ReflectionUtility
    {

        /// <summary>
        /// FlattenHierarchy makes public and protected static members of base types visible.
        /// IgnoreCase makes lookups by name case-insensitive.
        /// </summary>
        public static readonly System.Reflection.BindingFlags DefaultBindingFlags = System.Reflection.BindingFlags.IgnoreCase
                                                                                    | System.Reflection.BindingFlags.Instance
                                                                                    | System.Reflection.BindingFlags.Static
                                                                                    | System.Reflection.BindingFlags.Public
                                                                                    | System.Reflection.BindingFlags.NonPublic
                                                                                    | System.Reflection.BindingFlags.FlattenHierarchy
                                                                                    | System.Reflection.BindingFlags.IgnoreReturn;

	    /// <summary>
        /// Returns a value indicating whether the object, or the type it holds, can be assigned to the base type.
        /// </summary>
        public static bool IsImplementationOf(Type testBaseType, object testDerived)
        {
            if (testBaseType == null)
            {
                return false;
            }

            if (testDerived == null)
            {
                return false;
            }

            try
            {
                // A Type argument is tested as the type it names, not as an instance of
                // System.Type. For example, (typeof(object), typeof(string)) checks string.
                Type testDerivedType = testDerived as Type;
                if (testDerivedType != null)
                {
                    return testBaseType.IsAssignableFrom(testDerivedType);
                }

                return testBaseType.IsAssignableFrom(testDerived.GetType());
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns a value indicating whether the derived type can be assigned to the base type.
        /// </summary>
        public static bool IsImplementationOf(this Type testBaseType, Type testDerivedType)
        {
            if (testBaseType == null)
            {
                return false;
            }

            if (testDerivedType == null)
            {
                return false;
            }

            try
            {
                return testBaseType.IsAssignableFrom(testDerivedType);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
            return false;
        }
		
        /// <summary>
        /// Returns a value indicating whether the object, or the type it holds, can be assigned to the base type.
        /// </summary>
        public static bool IsImplementationOf<TBaseType>(object testDerived)
        {
            return IsImplementationOf(typeof(TBaseType), testDerived);
        }

        /// <summary>
        /// Returns a value indicating whether the derived type can be assigned to the base type.
        /// </summary>
        public static bool IsImplementationOf<TBaseType>(this Type testDerivedType)
        {
            return IsImplementationOf(typeof(TBaseType), testDerivedType);
        }

        /// <summary>
        /// Returns a value indicating whether the type is or implements a list interface.
        /// </summary>
        public static bool IsListType(this Type testDerivedType, bool onlyGenericTypeDefinitions = false)
        {
            // The receiver must not be null: a null gets past this comparison but fails on
            // IsGenericType below.
            if (!onlyGenericTypeDefinitions && testDerivedType == typeof(IList))
            {
                return true;
            }

            if (testDerivedType.IsGenericType && testDerivedType.GetGenericTypeDefinition() == typeof(IList<>))
            {
                return true;
            }

            // Interfaces inheriting IList or IList<> also match, so List<int> is true either way.
            // ArrayList is true only when onlyGenericTypeDefinitions is false.
            return testDerivedType.GetInterfaces().Any(item => IsListType(item, onlyGenericTypeDefinitions));
        }

        /// <summary>
        /// Returns a value indicating whether the type is or implements a dictionary interface.
        /// </summary>
        public static bool IsDictionaryType(this Type testDerivedType, bool onlyGenericTypeDefinitions = false)
        {
            if (!onlyGenericTypeDefinitions && testDerivedType == typeof(IDictionary))
            {
                return true;
            }

            if (testDerivedType.IsGenericType && testDerivedType.GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                return true;
            }

            return testDerivedType.GetInterfaces().Any(item => IsDictionaryType(item, onlyGenericTypeDefinitions));
        }
		
        /// <summary>
        /// Returns the dictionary types that the type is or implements.
        /// </summary>
        public static Type[] GetDictionaryTypes(Type testDerivedType, bool onlyGenericTypeDefinitions = false)
        {
            List<Type> supportedTypes = new List<Type>();
            if (!onlyGenericTypeDefinitions && testDerivedType == typeof(IDictionary))
            {
                // A non-interface type never adds itself; only its matching interfaces are
                // collected. Dictionary<int,string> yields IDictionary<int,string> and
                // IDictionary, in GetInterfaces order. A type with no dictionary interface yields
                // an empty array.
                supportedTypes.Add(testDerivedType);
            }
            else if (testDerivedType.IsGenericType && testDerivedType.GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                supportedTypes.Add(testDerivedType);
            }

            foreach (Type current in testDerivedType.GetInterfaces())
            {
                if (IsDictionaryType(current, onlyGenericTypeDefinitions))
                {
                    supportedTypes.Add(current);
                }
            }

            return supportedTypes.ToArray();
        }

        /// <summary>
        /// Creates a dictionary object with the given key and value types
        /// </summary>
        public static IDictionary CreateGenericDictionary(Type keyType, Type valueType)
        {
            // GetGenericType returns the open Dictionary<,> when the key or value type cannot
            // close it. Activator.CreateInstance then throws on the open type, so this never
            // quietly returns null for that case.
            return Activator.CreateInstance(GetGenericType(typeof(Dictionary<,>), keyType, valueType)) as IDictionary;
        }

        /// <summary>
        /// Validates that a generic method matches the provided generic arguments and parameter types
        /// </summary>
        /// <param name="methodInfo">the type being tested</param>
        /// <param name="genericTypeParams">Types used to create generic arguments</param>
        /// <param name="parameterTypes">The type of each parameter in order of parameter occurance</param>
        /// <returns>True if the parameter types are supported parameters or generic type parameters</returns>
        static bool ValidateGenericMethod(System.Reflection.MethodInfo methodInfo,
                                                 Type[] genericTypeParams,
                                                 Type[] parameterTypes)
        {
            if (methodInfo == null)
            {
                return false;
            }

            // Null arrays count as empty, so a non-generic, parameterless method matches two
            // nulls.
            int parameterLength = 0;
            if (parameterTypes != null)
            {
                parameterLength = parameterTypes.Length;
            }

            int genericTypeParamsLength = 0;
            if (genericTypeParams != null)
            {
                genericTypeParamsLength = genericTypeParams.Length;
            }

            //Validate Generic Type arguments
            if (methodInfo.IsGenericMethod || methodInfo.IsGenericMethodDefinition)
            {
                Type[] myGenericArguments;
                if (methodInfo.IsGenericMethodDefinition)
                {
                    myGenericArguments = methodInfo.GetGenericArguments();
                }
                else
                {
                    myGenericArguments = methodInfo.GetGenericMethodDefinition().GetGenericArguments();
                }

                int methodGenericArgsCount = myGenericArguments.Length;

                // Equal counts with a non-zero count guarantee genericTypeParams is non-null when
                // it is indexed below.
                if (genericTypeParamsLength == methodGenericArgsCount)
                {
                    if (methodGenericArgsCount > 0)
                    {
                        //validate that each generic type param exists in the supplied generic types
                        for (int indx = 0; indx < myGenericArguments.Length; indx++)
                        {
                            Type typeDef = genericTypeParams[indx];
                            // Generic parameters resolve through their base type, so each supplied
                            // type is checked against that parameter's class constraint, or object
                            // when there is none. For `where T : Stream`, MemoryStream passes and
                            // string fails.
                            Type derivedDef = ReflectionUtility.GetGenericType(myGenericArguments[indx], typeDef);
                            if (derivedDef == null || !ReflectionUtility.IsImplementationOf(derivedDef, typeDef))
                            {
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    return false; //incorrect number of type parameters
                }
            }
            else if (genericTypeParamsLength > 0)
            {
                // A non-generic method rejects any supplied generic types.
                return false; //Generics are not supported
            }

            //validate that each parameter matches a method argument
            System.Reflection.ParameterInfo[] methodParameters = methodInfo.GetParameters();
            int loopCnt = methodParameters.Length;

            // Equal lengths with a non-zero count guarantee parameterTypes is non-null when it is
            // indexed below.
            if (parameterLength == loopCnt)
            {
                if (loopCnt > 0)
                {
                    for (int indx = 0; indx < methodParameters.Length; indx++)
                    {
                        Type parameter = parameterTypes[indx];
                        System.Reflection.ParameterInfo methodParameter = methodParameters[indx];

                        Type methodArgType;

                        Type genericType = null;
                        if (methodParameter.ParameterType.IsGenericParameter || methodParameter.ParameterType.IsGenericTypeDefinition)
                        {
                            // GenericParameterPosition indexes the supplied generic types, so
                            // their order must follow the method's type parameter list.
                            if (genericTypeParams != null && genericTypeParams.Length > methodParameter.ParameterType.GenericParameterPosition)
                            {
                                genericType = genericTypeParams[methodParameter.ParameterType.GenericParameterPosition];
                            }
                            else
                            {
                                return false; //there's no matching generic type parameter from the supplied generic types
                            }
                        }
                        if (genericType != null)
                        {
                            // This also resolves the parameter to its base type, so an argument
                            // typed `T` is checked against T's class constraint, not against the
                            // supplied generic type itself.
                            methodArgType = ReflectionUtility.GetGenericType(methodParameter.ParameterType, genericType);
                        }
                        else
                        {
                            methodArgType = methodParameter.ParameterType;
                        }

                        // A null entry in parameterTypes makes IsImplementationOf return false, so
                        // it never matches.
                        if (methodArgType == null || !ReflectionUtility.IsImplementationOf(methodArgType, parameter))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                return false;//the parameter lists do not match
            }

            return true;
        }

        /// <summary>
        /// Returns a Type that can be used to generate a generic type.
        /// If the provided rootType does not containg generic parameters
        /// The provided rootType will be returned as is.
        /// </summary>
        /// <param name="rootType">The root type to evaluate</param>
        /// <param name="genericTypeParams">The generic type parameters expected to be in the root type</param>
        public static Type GetGenericType(Type rootType, params Type[] genericTypeParams)
        {
            if (rootType == null)
            {
                return null;
            }

            if (rootType.IsGenericTypeDefinition)
            {
                try
                {
                    // If closing the type fails (wrong argument count, null or a broken
                    // constraint), the open definition falls through and is returned unchanged
                    // instead of null.
                    return rootType.MakeGenericType(genericTypeParams);
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    //swallow the error. Only generic types need to conform.
                    //Generic type parameters can be overridden without modifying the generic type itself.
                }
            }

            if (!rootType.IsGenericParameter)
            {
                return rootType;
            }
            else if (rootType.BaseType != null)
            {
                return ReflectionUtility.GetGenericType(rootType.BaseType, genericTypeParams);
            }
            return rootType;
        }
    }
}

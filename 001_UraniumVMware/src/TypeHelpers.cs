using System;
using System.Collections.Generic;
using System.Reflection;
using VimApi_60;

internal static class TypeHelpers
{
    /// <summary>
    /// The type of a managed object reference
    /// </summary>
    public static readonly Type ManagedObjectRefType = typeof(ManagedObjectReference);
    /// <summary>
    /// The type of the singly generic List - One Type as Parameter
    /// </summary>
    public static readonly Type ListGenericType = typeof(List<>);
    /// <summary>
    /// The type of the generic Dictionary - Two Types as Parameters
    /// </summary>
    public static readonly Type DictionaryGenericType = typeof(Dictionary<,>);
    /// <summary>
    /// The base type of arrays
    /// </summary>
    public static readonly Type ArrayType = typeof(Array);
    /// <summary>
    /// This is the Assembly in which the types related to VIM API are defined
    /// </summary>
    public static readonly Assembly ServiceAssembly = typeof(ServiceContent).Assembly;
    /// <summary>
    /// This method checks the generic type is of list type or not
    /// </summary>
    /// <param name="type">Type that needs to be checked for the generic List type (List<>)</param>
    /// <returns>bool if the type is List or not</returns>
    public static bool IsGenericOf(Type type)
    {
        return type.IsGenericType && (type.GetGenericTypeDefinition() == ListGenericType);
    }
}

/*
 * Decides whether two types match structurally. By-ref, pointer and array types must agree in
 * kind, and arrays also in rank, and are then compared recursively on their element types.
 * Constructed generic types are compared by their open definition, so their type arguments are
 * ignored.
 */
using System;

internal static class TypeMatcher
{
	public static bool AreTypesEquivalent(Type first, Type second)
	{
		if ((object)first == (object)second)
		{
			return true;
		}
		if ((object)first == null || (object)second == null)
		{
			return false;
		}
		if (first.IsByRef)
		{
			return second.IsByRef && TypeMatcher.AreTypesEquivalent(first.GetElementType(), second.GetElementType());
		}
		if (second.IsByRef)
		{
			return false;
		}
		if (first.IsPointer)
		{
			return second.IsPointer && TypeMatcher.AreTypesEquivalent(first.GetElementType(), second.GetElementType());
		}
		if (second.IsPointer)
		{
			return false;
		}
		if (first.IsArray)
		{
			return second.IsArray && first.GetArrayRank() == second.GetArrayRank() && TypeMatcher.AreTypesEquivalent(first.GetElementType(), second.GetElementType());
		}
		if (second.IsArray)
		{
			return false;
		}
		// Example: List<int> and List<string> both reduce to List<>, so the final reference
		// comparison returns true.
		if (first.IsGenericType && !first.IsGenericTypeDefinition)
		{
			first = first.GetGenericTypeDefinition();
		}
		if (second.IsGenericType && !second.IsGenericTypeDefinition)
		{
			second = second.GetGenericTypeDefinition();
		}
		return (object)first == (object)second;
	}
}

/*
 * Static helpers for enums: counting set bits, listing an enum's values, reading a description
 * attribute from a value's field, finding a value again from its description, and converting ints
 * to enum values. Every description lookup goes through EnumGetDescriptionAttribute. It finds the
 * field whose name matches the value's ToString and takes the first attribute of exactly the
 * requested type. The list and string methods walk EnumGetValues and drop values rejected by the
 * predicates or lacking the attribute. They map the rest to their Description text, and each
 * generic overload has an Enum/Type twin that follows the same steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
	public static class EnumUtility
	{
		/// <summary>
		/// Counting bits set, in parallel
		/// <see cref="https://graphics.stanford.edu/~seander/bithacks.html"/>
		/// </summary>
		public static int GetBitCount(int x)
		{
			// Each step adds neighbouring counters: first 2-bit pairs, then 4-bit nibbles, then
			// bytes, with the masks keeping counters from spilling into each other. For x = 7
			// (binary 111) this line gives 6, pairs holding 2 and 1, and the next line gives 3. A
			// negative x also works, since the mask clears the bit brought in by the
			// sign-extending shift, so -1 yields 32.
			x = x - ((x >> 1) & 0x55555555);
			x = (x & 0x33333333) + ((x >> 2) & 0x33333333);
			x = (x + (x >> 4)) & 0x0F0F0F0F;
			x = x + (x >> 8);
			x = x + (x >> 16);
			// Six bits are kept because the largest possible count, 32, needs six; higher bits
			// hold leftovers of the byte sums.
			return x & 0x0000003F;
		}

		public static T EnumParse<T>(string value, T defaultValue = default(T)) where T : struct
		{
			return SafeValue.Enum<T>(value, defaultValue);
		}

		public static List<T> EnumGetValues<T>() where T : struct
		{
			Array enumValues = EnumGetValues(typeof(T));
			if (enumValues == null || enumValues.Length == 0)
			{
				// An enum with no members gives null here rather than an empty list.
				return null;
			}

			List<T> items = new List<T>();
			foreach (object item in enumValues)
			{
				// Each boxed value is unboxed straight to T; Enum.GetValues has already thrown if
				// T is not an enum type.
				items.Add((T)item);
			}
			return items;
		}

		public static Array EnumGetValues(Type enumType)
		{
			return Enum.GetValues(enumType);
		}

		public static string EnumGetDescription<TEnumType>(TEnumType enumValue)
			where TEnumType : struct
		{
			return EnumGetDescription(enumValue, typeof(DescriptionAttribute));
		}

		public static string EnumGetDescription<TEnumType>(TEnumType enumValue, Type attributeType)
			where TEnumType : struct
		{
			return EnumGetDescriptionAttribute(enumValue, attributeType)?.Description;
		}

		public static string EnumGetDescription(Enum enumValue, Type attributeType)
		{
			return EnumGetDescriptionAttribute(enumValue, attributeType)?.Description;
		}

		public static DescriptionAttribute EnumGetDescriptionAttribute<TEnumType>(TEnumType enumValue, Type attributeType)
			where TEnumType : struct
		{
			var enumType = typeof(TEnumType);
			// The name lookup finds nothing for a value with no defined member or for a
			// combination of flags, since ToString then gives text such as "3" or "A, B", so null
			// comes back.
			MemberInfo[] memInfo = enumType.GetMember(enumValue.ToString());
			if (memInfo.Length == 0)
			{
				return null;
			}

			object[] attributes = memInfo[0].GetCustomAttributes(attributeType, false);
			foreach (object attribute in attributes)
			{
				// Exact type match: attributes of a subclass of attributeType are skipped even
				// though GetCustomAttributes returned them.
				if (attribute.GetType() == attributeType)
				{
					// If attributeType does not derive from DescriptionAttribute, the as cast
					// gives null.
					return attribute as DescriptionAttribute;
				}
			}

			return null;
		}

		public static DescriptionAttribute EnumGetDescriptionAttribute(Enum enumValue)
		{
			return EnumGetDescriptionAttribute(enumValue, typeof(DescriptionAttribute));
		}

		public static DescriptionAttribute EnumGetDescriptionAttribute(Enum enumValue, Type attributeType)
		{
			var enumType = enumValue.GetType();
			MemberInfo[] memInfo = enumType.GetMember(enumValue.ToString());
			if (memInfo.Length == 0)
			{
				return null;
			}

			object[] attributes = memInfo[0].GetCustomAttributes(attributeType, false);
			foreach (object attribute in attributes)
			{
				if (attribute.GetType() == attributeType)
				{
					return attribute as DescriptionAttribute;
				}
			}

			return null;
		}

		public static string EnumGetDescriptionsStr<TEnumType>(string delimiter = ",", params Predicate<TEnumType>[] tests)
			where TEnumType : struct
		{
			return EnumGetDescriptionsStr<TEnumType>(typeof(DescriptionAttribute), delimiter, tests);
		}

		public static string EnumGetDescriptionsStr(Type enumType, string delimiter = ",", params Predicate<Enum>[] tests)
		{
			return EnumGetDescriptionsStr(enumType, typeof(DescriptionAttribute), delimiter, tests);
		}

		public static string EnumGetDescriptionsStr<TEnumType>(Type attributeType, string delimiter = ",", params Predicate<TEnumType>[] tests)
			where TEnumType : struct
		{
			var descAttribs = EnumGetDescriptionAttributes<TEnumType>(attributeType, tests);
			if (descAttribs == null)
			{
				return null;
			}

			// Values without the attribute are already dropped, so with descriptions "Red" and
			// "Blue" and delimiter ", " the result is "Red, Blue".
			return string.Join(delimiter, descAttribs.ConvertAll((item) => item.Description).ToArray());
		}

		public static string EnumGetDescriptionsStr(Type enumType, Type attributeType, string delimiter = ",", params Predicate<Enum>[] tests)
		{
			var descAttribs = EnumGetDescriptionAttributes(enumType, attributeType, tests);
			if (descAttribs == null)
			{
				return null;
			}

			return string.Join(delimiter, descAttribs.ConvertAll((item) => item.Description).ToArray());
		}

		public static List<string> EnumGetDescriptions<TEnumType>(params Predicate<TEnumType>[] tests)
			where TEnumType : struct
		{
			return EnumGetDescriptions(typeof(DescriptionAttribute), tests);
		}

		public static List<string> EnumGetDescriptions(Type enumType, params Predicate<Enum>[] tests)
		{
			return EnumGetDescriptions(enumType, typeof(DescriptionAttribute), tests);
		}

		public static List<string> EnumGetDescriptions<TEnumType>(Type attributeType, params Predicate<TEnumType>[] tests)
			where TEnumType : struct
		{
			return EnumGetDescriptionAttributes(attributeType, tests)?
				.ConvertAll((item) => item.Description);
		}

		public static List<string> EnumGetDescriptions(Type enumType, Type attributeType, params Predicate<Enum>[] tests)
		{
			return EnumGetDescriptionAttributes(enumType, attributeType, tests)?
				.ConvertAll((item) => item.Description);
		}

		public static List<DescriptionAttribute> EnumGetDescriptionAttributes<TEnumType>(params Predicate<TEnumType>[] tests)
			where TEnumType : struct
		{
			return EnumGetDescriptionAttributes<TEnumType>(typeof(DescriptionAttribute), tests);
		}

		public static List<DescriptionAttribute> EnumGetDescriptionAttributes(Type enumType, params Predicate<Enum>[] tests)
		{
			return EnumGetDescriptionAttributes(enumType, typeof(DescriptionAttribute), tests);
		}

		public static List<DescriptionAttribute> EnumGetDescriptionAttributes<TEnumType>(Type attributeType, params Predicate<TEnumType>[] tests)
			where TEnumType : struct
		{
			var list = new List<DescriptionAttribute>();
			foreach (var enumValue in EnumGetValues<TEnumType>())
			{
				// Values rejected by the predicates in tests are left out before any attribute
				// lookup.
				if (!DelegateUtility.TestItemPredicates(enumValue, tests))
				{
					continue;
				}

				var descAttrib = EnumGetDescriptionAttribute(enumValue, attributeType);
				// A value without the attribute is dropped, so the list can be shorter than the
				// enum and its indexes need not line up with the values.
				if (descAttrib != null)
				{
					list.Add(descAttrib);
				}
			}

			return list;
		}

		public static List<DescriptionAttribute> EnumGetDescriptionAttributes(Type enumType, Type attributeType, params Predicate<Enum>[] tests)
		{
			var list = new List<DescriptionAttribute>();
			foreach (Enum enumValue in EnumGetValues(enumType))
			{
				if (!DelegateUtility.TestItemPredicates(enumValue, tests))
				{
					continue;
				}

				var descAttrib = EnumGetDescriptionAttribute(enumValue, attributeType);
				if (descAttrib != null)
				{
					list.Add(descAttrib);
				}
			}

			return list;
		}

		public static TEnumType EnumGetFromDescription<TEnumType>(string description)
			where TEnumType : struct
		{
			var enumType = typeof(TEnumType);
			// No match turns into default(TEnumType), the zero value, even when the enum defines
			// no member for zero.
			return (TEnumType)(EnumGetFromDescription(description, enumType, typeof(DescriptionAttribute)) ?? default(TEnumType));
		}

		public static TEnumType EnumGetFromDescription<TEnumType, TAttributeType>(string description)
			where TEnumType : struct
			where TAttributeType : DescriptionAttribute
		{
			var enumType = typeof(TEnumType);
			return (TEnumType)(EnumGetFromDescription(description, enumType, typeof(TAttributeType)) ?? default(TEnumType));
		}

		public static object EnumGetFromDescription(string description, Type enumType)
		{
			return EnumGetFromDescription(description, enumType, typeof(DescriptionAttribute));
		}

		public static object EnumGetFromDescription(string description, Type enumType, Type attributeType)
		{
			// Null or empty input returns null at once, so a value whose description is empty can
			// never be found.
			if (string.IsNullOrEmpty(description))
			{
				return null;
			}

			var enumValues = Enum.GetValues(enumType);
			if (enumValues.Length == 0)
			{
				return null;
			}

			foreach (object enumValue in enumValues)
			{
				var enumDescription = EnumGetDescription((Enum)enumValue, attributeType);
				// Case is ignored, and the first value in GetValues order wins when several share
				// a description.
				if (string.Compare(enumDescription, description, true) == 0)
				{
					return enumValue;
				}
			}

			return null;
		}

		public static T[] IntToEnum<T>(int[] items)
			where T : struct
		{
			if (items == null)
			{
				return null;
			}

			var list = new List<T>();
			foreach (int item in items)
			{
				// Order is kept, and a number with no defined member still converts because
				// Enum.ToObject does not check that it is defined.
				var enumValue = IntToEnum<T>(item);
				list.Add(enumValue);
			}

			return list.ToArray();
		}

		public static T IntToEnum<T>(int item)
		{
			// There is no struct constraint here; Enum.ToObject throws if T is not an enum type.
			return (T)Enum.ToObject(typeof(T), item);
		}
	}
}

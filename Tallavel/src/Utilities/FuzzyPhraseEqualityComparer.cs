/*
 * String comparer for hashed collections that treats two strings as equal when StringUtility's
 * fuzzy match, or its stricter phrase match, says so, with case handling fixed per instance.
 */
using System.Collections.Generic;

namespace Tallavel.Utilities
{
	public class FuzzyPhraseEqualityComparer : IEqualityComparer<string>
	{
		private readonly bool _ignoreCase;
		private readonly bool _strict;

		public static FuzzyPhraseEqualityComparer IgnoreCase => new FuzzyPhraseEqualityComparer(true);
		public static FuzzyPhraseEqualityComparer Strict => new FuzzyPhraseEqualityComparer(false, true);

		public FuzzyPhraseEqualityComparer(bool ignoreCase, bool strict = false)
		{
			_ignoreCase = ignoreCase;
			_strict = strict;
		}

		public bool Equals(string x, string y)
		{
			if (_strict)
			{
				return StringUtility.IsFuzzyMatchPhrase(x, y, _ignoreCase);
			}
			else
			{
				return StringUtility.IsFuzzyMatch(x, y, _ignoreCase);
			}
		}

		public int GetHashCode(string obj)
		{
			// A constant hash puts every string in one bucket, so Equals decides every comparison
			// and lookups become linear.
			return 1;
		}
	}
}

/*
 * Applies optional predicates and comparisons to items, treating a null array or a null entry as a
 * pass or a tie. Predicates combine as a logical AND that stops at the first failure. Comparisons
 * chain as tie-breakers, where the first non-zero result decides. ChangePredicateType rewraps
 * predicates written for one type so they can run against items of another.
 */
using System;
using System.Collections.Generic;

namespace Tallavel.Utilities
{
    public static class DelegateUtility
    {
        public static bool TestItemPredicates<T>(T item, params Predicate<T>[] predicates)
        {
            // With no predicates every item passes.
            if(predicates == null)
            {
                return true;
            }

            foreach(Predicate<T> predicate in predicates)
            {
                if(!TestItemPredicate(item, predicate))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool TestItemPredicate<T>(T item, Predicate<T> predicate)
        {
            if(predicate != null)
            {
                return predicate(item);
            }
            else
            {
                return true;
            }
        }

        public static Predicate<TNew>[] ChangePredicateType<TOld, TNew>(params Predicate<TOld>[] predicates)
        {
            if(predicates == null)
            {
                // A null input array gives null, not an empty array.
                return null;
            }

            List<Predicate<TNew>> newPreds = new List<Predicate<TNew>>();
            foreach(Predicate<TOld> oldPred in predicates)
            {
                // Each lambda captures its own oldPred. It hands SafeValue.Generic the incoming
                // item with default(TOld) as the fallback, then runs the old predicate on the
                // result.
                Predicate<TNew> newPred = (newItem) =>
                {
                    return oldPred(SafeValue.Generic<TOld>(newItem, default(TOld)));
                };

                newPreds.Add(newPred);
            }

            return newPreds.ToArray();
        }

        public static int TestItemComparisons<T>(T item1, T item2, params Comparison<T>[] comparisons)
        {
            int comparison = 0;

            if(comparisons == null)
            {
                return comparison;
            }

            // Later comparisons only break ties: when comparing by name and then by age, two items
            // with different names never reach the age comparison.
            foreach(Comparison<T> comp in comparisons)
            {
                comparison = TestItemComparison(item1, item2, comp);

                if(comparison != 0)
                {
                    return comparison;
                }
            }

            return comparison;
        }

        public static int TestItemComparison<T>(T item1, T item2, Comparison<T> comparison)
        {
            if(comparison != null)
            {
                return comparison(item1, item2);
            }
            else
            {
                return 0;
            }
        }
    }
}

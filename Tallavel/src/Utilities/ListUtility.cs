using System.Collections;
using System.Collections.Generic;

namespace Tallavel.Utilities
{
  public static class ListUtility
  {
    /// <summary>
    /// Deep clone a list.
    /// This method will return a deep clone of the passed-in list with all child objects similarly cloned.
    /// All results are passed through applicable passed-in tests. A null test function will return a clone
    /// of the passed-in item (making a null test an alias for Cloner.Clone(list)).
    /// </summary>
    /// <param name="list">The list to be cloned.</param>
    /// <param name="tests">Predicate functions for testing whether to include items in the cloned list.</param>
    /// <returns></returns>
    public static IList Clone(IList list, params System.Predicate<object>[] tests)
    {
      if (list == null) return null;
      // Arrays go to ArrayUtility.Clone instead, because Activator cannot build an array without a
      // length.
      if (list.GetType().IsArray)
        return ArrayUtility.Clone((System.Array)list);
      // The list's runtime type must have a parameterless constructor.
      var retList = (IList)System.Activator.CreateInstance(list.GetType());
      foreach (var item in list)
      {
        object retItem;
        switch (item)
        {
          case IList _:
            retItem = Clone((IList)item, tests);
            break;
          case IDictionary _:
            retItem = DictionaryUtility.Clone((IDictionary)item, tests);
            break;
          default:
            // Items other than lists and dictionaries are copied by reference, not cloned.
            retItem = item;
            break;
        }
        // A nested list is filtered internally and then tested itself as an item of the parent.
        if (DelegateUtility.TestItemPredicates(retItem, tests))
        {
          retList.Add(retItem);
        }
      }
      return retList;
    }

    /// <summary>
    /// Deep clone a list.
    /// This method will return a deep clone of the passed-in list with all child objects similarly cloned.
    /// All lists are passed through applicable passed-in tests. A null test function will return a clone
    /// of the passed-in item (making a null test an alias for Cloner.Clone(list)).
    /// </summary>
    /// <param name="list">The list to be cloned.</param>
    /// <param name="tests">Predicate functions for testing whether to include items in the cloned list.</param>
    /// <returns></returns>
    public static List<T> Clone<T>(IList<T> list, params System.Predicate<T>[] tests)
    {
      if (list == null)
        return null;
      // The result is always a List<T>, whatever the input's concrete type.
      var retList = new List<T>();
      foreach (var item in list)
      {
        T retItem;
        switch (item)
        {
          case IList _:
            // Nested collections are filtered with the same tests, re-typed to object predicates.
            retItem = (T) Clone((IList) item, DelegateUtility.ChangePredicateType<T, object>(tests));
            break;
          case IDictionary _:
            retItem = (T) DictionaryUtility.Clone((IDictionary) item, DelegateUtility.ChangePredicateType<T, object>(tests));
            break;
          default:
            retItem = item;
            break;
        }
        if (DelegateUtility.TestItemPredicates(retItem, tests))
        {
          retList.Add(retItem);
        }
      }
      return retList;
    }

    /// <summary>
    /// Perform a comparison on two lists.
    /// Each element of list1 and list2 are compared to each other. If the compare function does not meet the criteria
    /// specified by the compare function, order is considered and the comparison result is returned.
    /// If the compare function returns no delta for the two elements, the next pair of elements are compared,
    /// until one or both lists are exhausted. If either list is empty, while the other isn't, the remaining list(s)
    /// will be compared against default-initialized list items.
    /// Default comparison begins at list element 0, and ends at the greater of the two elements.
    /// If item comparison should exclude some items, they may be skipped by setting the start=n property.
    /// If the comparison should concern only a subset of either lists, the length of the comparison is specified with
    /// the length=n property.
    /// </summary>
    /// <typeparam name="TComparable">The type of the list items.</typeparam>
    /// <param name="list1">The first list to compare. Considered the subject of the comparison.</param>
    /// <param name="list2">The second list to compare. Provided as an object for comparison to list1.</param>
    /// <param name="start">Item offset to start the comparison. Default is 0 (list item 1).</param>
    /// <param name="length">Length of list items to compare.
    /// When the default of zero is specified, the comparison is performed until both lists have been
    /// exhausted.</param>
    /// <returns>-1, 0 or 1 depending on the comparison of list1 and list2.
    /// -1 if list1 is less than list2, 0 if equal, 1 if list1 is more than list2.</returns>
    public static int Compare<TComparable>(List<TComparable> list1, List<TComparable> list2, int start = 0, int length = 0)
      where TComparable : System.IComparable<TComparable>
    {
      // Null sorts before anything and two nulls are equal; an empty list sorts before a non-empty
      // one.
      if (list1 == null)
      {
        return list2 != null ? -1 : 0;
      }
      if (list2 == null)
      {
        return 1;
      }
      if (list1.Count == 0)
      {
        return list2.Count != 0 ? -1 : 0;
      }
      if (list2.Count == 0)
      {
        return 1;
      }
      var compResult = 0;
      // A length of 0 means compare to the end of the longer list. Example: start=1, length=2
      // compares indices 1 and 2 only.
      for (var index = start; (index < list1.Count || index < list2.Count) && (length == 0 || index < (start + length)); index++)
      {
        var item1 = default(TComparable);
        if (index < list1.Count)
        {
          item1 = list1[index];
        }
        else
        {
          // list1 ran out first within the range, so list1 is less. Example: [1,2] against
          // [1,2,3] gives -1.
          return -1;
        }
        TComparable item2;
        if (index < list2.Count)
        {
          item2 = list2[index];
        }
        else
        {
          // list2 ran out first within the range, so list1 is greater. Example: [1,2,3] against
          // [1,2] gives 1.
          return 1;
        }
        compResult = item1.CompareTo(item2);
        if (compResult != 0)
        {
          return compResult;
        }
      }
      return compResult;
    }


    public static bool IsEqual<T>(IEnumerable<T> list1, IEnumerable<T> list2)
    {
      if (list1 == null) return list2 == null;
      if (list2 == null) return false;
      // The lists are materialized once so each enumerable is read only one time.
      var list1l = new List<T>(list1);
      var list2l = new List<T>(list2);
      if (list1l.Count != list2l.Count)
        return false;
      for (var x = 0; x < list1l.Count; x++)
      {
        // Comparison is order-sensitive and uses each element's Equals, so [1,2] and [2,1] are not
        // equal.
        if (!list1l[x].Equals(list2l[x]))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Returns a subset of the List. If length to be included in the subset is unspecified or larger than then number
    /// of items in the list after the start offset, the subset will include the remainder of the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="list">The list to subset.</param>
    /// <param name="start">The start offset. If unspecified, the subset will begin at list item 0.
    /// If this number is greater than the number of elements in the list, or number of elements in the list - length,
    /// the resulting subset will have fewer than length elements.</param>
    /// <param name="length">The number of elements desired in the subset.
    /// If unspecified or less than or equal to 0, the subset will return the items after the start index.</param>
    /// <returns>A new list which is a copy of a subset of the passed list.</returns>
    public static List<T> Subset<T>(List<T> list, int start = 0, int length = 0)
    {
      if (list == null) return null;
      // A start past the end returns an empty list.
      if (start >= list.Count)
      {
        return new List<T>();
      }
      if (start < 0)
      {
        start = 0;
      }
      if (length <= 0)
      {
        // length <= 0 becomes Count, so the start==0 check below is false and a copy is made.
        length = list.Count;
      }
      if (start == 0 && length > list.Count)
      {
        // The whole list is wanted, so a copy of all of it is returned. Example: for 5 items,
        // Subset(list, 0, 6) returns a new list of the 5 items.
        return new List<T>(list);
      }
      var retList = new List<T>(length);
      for (var index = start; (index < list.Count) && (retList.Count < length); index++)
      {
        retList.Add(list[index]);
      }
      return retList;
    }

    /// <summary>
    /// Returns a new list with all items from each list, which pass the applicable passed-in tests.
    /// If the list is empty, the second, empty or null, the first is returned, after passing all tests.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="list1"></param>
    /// <param name="list2"></param>
    /// <param name="tests">Functions used to test the items of the list.
    /// These functions must resolve to true for the item to be included in the returned list.</param>
    /// <returns></returns>
    public static List<T> Join<T>(List<T> list1, List<T> list2, params System.Predicate<T>[] tests)
    {
      if ((list1 == null) || (list1.Count == 0))
      {
        // Never returns null; two null or empty inputs give an empty list.
        return ((list2 == null) || (list2.Count == 0)) ? new List<T>() :
            list2.FindAll(item => DelegateUtility.TestItemPredicates(item, tests));
      }
      if ((list2 == null) || (list2.Count == 0))
      {
        return list1.FindAll(item => DelegateUtility.TestItemPredicates(item, tests));
      }
      // list1's items come first, then list2's, and duplicates are kept. Example: [1,2] joined
      // with [2] gives [1,2,2].
      var returnList = new List<T>();
      foreach (var item in list1)
      {
        if (DelegateUtility.TestItemPredicates(item, tests))
        {
          returnList.Add(item);
        }
      }
      foreach (var item in list2)
      {
        if (DelegateUtility.TestItemPredicates(item, tests))
        {
          returnList.Add(item);
        }
      }
      return returnList;
    }

    /// <summary>
    /// Returns a new list with only items from list1 and list2 which exist in both list1 and list2, and pass all
    /// applicable passed-in tests.
    /// If either list is null or empty, an empty list is returned.
    /// </summary>
    /// <typeparam name="TComparable"></typeparam>
    /// <param name="list1"></param>
    /// <param name="list2"></param>
    /// <param name="tests">Functions used to test the items of the list.
    /// These functions must resolve to true for the item to be included in the returned list.</param>
    /// <returns></returns>
    public static List<TComparable> Intersect<TComparable>(List<TComparable> list1, List<TComparable> list2, params System.Predicate<TComparable>[] tests)
      where TComparable : System.IComparable<TComparable>
    {
      if ((list1 == null) || (list1.Count == 0))
      {
        // A null list1 gives null, while an empty list1 gives an empty list.
        return (list1 != null ? new List<TComparable>() : null);
      }
      if ((list2 == null) || (list2.Count == 0))
      {
        return new List<TComparable>();
      }
      var retList = new List<TComparable>();
      // Keeps list1's items, duplicates included. Example: [1,1,2] intersected with [1] gives
      // [1,1]. The cost is list1.Count × list2.Count comparisons.
      list1.ForEach(item1 =>
      {
        if (list2.Exists(item2 => item1.CompareTo(item2) == 0)
              && DelegateUtility.TestItemPredicates(item1, tests))
        {
          retList.Add(item1);
        }
      });
      return retList;
    }

    /// <summary>
    /// Returns a list of items excluding items present in both list1 and list2. In effect, the list can be used
    /// to find the items from list1 not in list2, and if includeList2Items is true, items from list2 which are also
    /// not in list1.
    /// Parameter includeList2Items controls whether unique items in list2 should also be considered members of the
    /// returned list.
    /// </summary>
    /// <typeparam name="TComparable">The objects in each list must be comparable.</typeparam>
    /// <param name="list1">The list considered primary to the comparison.</param>
    /// <param name="list2">The list considered secondary as a <i>subtrahend</i> in the resulting list.
    /// </param>
    /// <param name="includeList2Items">If true, items from list2 which are not in list1 are included in the
    /// returned list.</param>
    /// <param name="tests">Functions used to test the items of the list.
    /// These functions must resolve to true for the item to be included in the returned list.</param>
    /// <returns></returns>
    public static List<TComparable> Exclusion<TComparable>(List<TComparable> list1, List<TComparable> list2,
      bool includeList2Items = false, params System.Predicate<TComparable>[] tests)
      where TComparable : System.IComparable<TComparable>
    {
      if ((list1 == null) || (list1.Count == 0))
      {
        if ((list2 == null) || (list2.Count == 0) || !includeList2Items)
        {
          // A null list1 gives null unless includeList2Items is set and list2 has items.
          return (list1 != null ? new List<TComparable>() : null);
        }
        return list2.FindAll(item => DelegateUtility.TestItemPredicates(item, tests));
      }
      if ((list2 == null) || (list2.Count == 0))
      {
        return list1.FindAll(item => DelegateUtility.TestItemPredicates(item, tests));
      }
      // Example: [1,2,3] against [2,4] gives [1,3]; with includeList2Items it gives [1,3,4].
      var retList = new List<TComparable>();
      list1.ForEach(item1 =>
      {
        if (!list2.Exists(item2 => item1.CompareTo(item2) == 0)
              && DelegateUtility.TestItemPredicates(item1, tests))
        {
          retList.Add(item1);
        }
      });
      if (includeList2Items)
      {
        list2.ForEach(item2 =>
        {
          if (!list1.Exists(item1 => item2.CompareTo(item1) == 0)
                && DelegateUtility.TestItemPredicates(item2, tests))
          {
            retList.Add(item2);
          }
        });
      }
      return retList;
    }

    public static List<object> ConvertToList(object thisValue)
    {
      switch (thisValue)
      {
        case List<object> _:
          // The same instance is returned, not a copy.
          return (List<object>)thisValue;
        case IEnumerable<object> _:
          // Covariance lets List<string> match here, but a List<int> does not match
          // IEnumerable<object> and falls through to null.
          return new List<object>((IEnumerable<object>)thisValue);
        default:
          return null;
      }
    }
  }
}

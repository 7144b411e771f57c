/*
 * Lists installed Windows programs from the registry Uninstall keys as WinSoftwareItem objects and
 * filters them with caller predicates. A full scan reads the Wow6432Node key on 64-bit systems and
 * then the main key. It drops system components and entries lacking a product code or display
 * name, and removes case-insensitive duplicates of either field. The result is sorted and stored
 * in a shared static cache, which later calls reuse unless forceRefresh is set or the cache is
 * empty. The predicates are applied at the end. In first-match mode the scan tests the predicates
 * as it goes and returns at the first hit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
    public static class WinSoftwareUtility
    {
        /// <summary>
        /// Holds the result of the last completed scan and is shared by all callers; an empty list
        /// counts as no cache.
        /// </summary>
        private static List<WinSoftwareItem> _installedSoftware;

        public static WinSoftwareItem GetInstalledSoftwareItem(bool forceRefresh = false, params Predicate<WinSoftwareItem>[] tests)
        {
            // Runs in first-match mode; a null list, an empty list, or a list whose only element
            // is null all lead to null.
            List<WinSoftwareItem> items = GetInstalledSoftware(forceRefresh, true, tests);
            return (items == null || items.Count == 0) ? null : items[0];
        }

        public static List<WinSoftwareItem> GetInstalledSoftware(bool forceRefresh = false, bool stopOnFirstMatch = false,
            params Predicate<WinSoftwareItem>[] tests)
        {
            List<WinSoftwareItem> results;
            // The cache is used only when refresh isn't forced and the cache holds at least one
            // item.
            if (!forceRefresh && _installedSoftware != null && _installedSoftware.Count > 0)
            {
                results = _installedSoftware;
            }
            else
            {
                results = new List<WinSoftwareItem>();

                if (SystemInformation.Is64BitOperatingSystem)
                {
                    // Read only on 64-bit systems and before the main key, so when both keys
                    // describe the same product, the entry found here is the one kept.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                    {
                        if (key != null)
                        {
                            foreach (string subkey in key.GetSubKeyNames())
                            {
                                try
                                {
                                    RegistryKey softwareKey = key.OpenSubKey(subkey);
                                    var software = new WinSoftwareItem(softwareKey, subkey);

                                    // apparently some apps mark themselves as system components?
                                    if (software.IsSystemComponent)
                                    {
                                        continue;
                                    }

                                    // some apps don't have a product code for whatever reason
                                    if (string.IsNullOrEmpty(software.ProductCode))
                                    {
                                        continue;
                                    }

                                    // some apps have null/empty display names
                                    if (string.IsNullOrEmpty(software.DisplayName))
                                    {
                                        continue;
                                    }

                                    // lazy form of DistinctBy(item => item.ProductCode);
                                    if (results.Exists(item => string.Compare(software.ProductCode, item.ProductCode, true) == 0))
                                    {
                                        // Both duplicate checks pass ignoreCase true, so product
                                        // codes or names differing only in letter case count as
                                        // the same.
                                        continue;
                                    }

                                    // lazy form of DistinctBy(item => item.DisplayName);
                                    if (results.Exists(item => string.Compare(software.DisplayName, item.DisplayName, true) == 0))
                                    {
                                        continue;
                                    }

                                    // Predicates are tested during the scan only in first-match
                                    // mode; otherwise every entry that passes the filters is kept
                                    // and filtered after sorting.
                                    if (stopOnFirstMatch && !DelegateUtility.TestItemPredicates(software, tests))
                                    {
                                        continue;
                                    }

                                    results.Add(software);
                                    if (stopOnFirstMatch)
                                    {
                                        // Returns at once, skipping the sort, the cache update and
                                        // the final filter.
                                        return results;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A subkey that fails to open or load is reported and skipped,
                                    // and the scan continues with the next one.
                                    TelemetryApi.Instance.SendException(e);
                                }
                            }
                        }
                    }
                }

                // 32-bit programs -- install here(could be 32-bit on 64-bit OS, no way to know)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                {
                    if (key != null)
                    {
                        foreach (string subkey in key.GetSubKeyNames())
                        {
                            try
                            {
                                RegistryKey softwareKey = key.OpenSubKey(subkey);
                                var software = new WinSoftwareItem(softwareKey, subkey);

                                // apparently some apps mark themselves as system components?
                                if (software.IsSystemComponent)
                                {
                                    continue;
                                }

                                // some apps don't have a product code for whatever reason
                                if (string.IsNullOrEmpty(software.ProductCode))
                                {
                                    continue;
                                }

                                // some apps have null/empty display names
                                if (string.IsNullOrEmpty(software.DisplayName))
                                {
                                    continue;
                                }

                                // lazy form of DistinctBy(item => item.ProductCode);
                                if (results.Exists(item => string.Compare(software.ProductCode, item.ProductCode, true) == 0))
                                {
                                    // results already holds the entries taken from the Wow6432Node
                                    // key, so a product seen there is skipped here.
                                    continue;
                                }

                                // lazy form of DistinctBy(item => item.DisplayName);
                                if (results.Exists(item => string.Compare(software.DisplayName, item.DisplayName, true) == 0))
                                {
                                    continue;
                                }

                                if (stopOnFirstMatch && !DelegateUtility.TestItemPredicates(software, tests))
                                {
                                    continue;
                                }

                                results.Add(software);
                                if (stopOnFirstMatch)
                                {
                                    // Same early return as in the first key, so an entry from this
                                    // key is returned only when none from the first key passed.
                                    return results;
                                }
                            }
                            catch (Exception ex)
                            {
                                TelemetryApi.Instance.SendException(ex);
                            }
                        }
                    }
                }

                // Sorted by WinSoftwareItem's own ordering. In first-match mode with no hit, this
                // caches an empty list, which later calls treat as no cache.
                results.Sort();
                _installedSoftware = results;
            }

            if (results == null || results.Count <= 0)
            {
                return results;
            }

            // In first-match mode the list holds the first match in sorted order, or a single null
            // when none passes; otherwise it holds every item that passes the predicates.
            return stopOnFirstMatch 
                ? new List<WinSoftwareItem> { results.Find(item => DelegateUtility.TestItemPredicates(item, tests)) } 
                : results.FindAll(item => DelegateUtility.TestItemPredicates(item, tests));
        }
    }
}

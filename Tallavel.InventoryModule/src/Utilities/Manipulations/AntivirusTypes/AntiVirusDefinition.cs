/*
 * Holds the catalogue that maps installed-software names to the class that reports on that
 * product, and builds those report objects. GetDefinitions returns a freshly built list of
 * entries. Each entry pairs a display name, plus optional aliases, version patterns and version
 * strings, with a subclass of BaseAntiVirus. A caller tests an installed name against an entry
 * with MatchesName and, on a hit, passes the software record to CreateInstance, which constructs
 * the entry's class by reflection. That constructor fills in vendor, version and the up-to-date
 * flag, so the chosen type decides whether any freshness check runs at all.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    /// <summary>
    /// Each constructor fills a different subset of the members, and any member it does not set
    /// stays null, so readers of Aliases, VersionPatterns and VersionString must expect null.
    /// </summary>
    internal class AntiVirusDefinition
    {
        /// <summary>
        /// Must be a BaseAntiVirus subclass with a public constructor taking (Software, string,
        /// string, string). CreateInstance casts the result to BaseAntiVirus, and Activator throws
        /// when no such constructor exists.
        /// </summary>
        public Type AvClass { get; set; }
        /// <summary>
        /// Other exact names that count as this product in MatchesName, compared with default,
        /// case-sensitive string equality.
        /// </summary>
        public IEnumerable<string> Aliases { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Case-insensitive regexes built from the pattern strings given to a constructor.
        /// </summary>
        public IEnumerable<Regex> VersionPatterns { get; set; }
        /// <summary>
        /// Suffixes that MatchesName appends to Name after a single space, so Name "N" with
        /// {"2006"} also matches "N 2006".
        /// </summary>
        public IEnumerable<string> VersionString { get; set; }

        /// <summary>
        /// Alias-only entry: both version members stay null, so matching uses Name and the aliases.
        /// </summary>
        public AntiVirusDefinition(Type avClass, string softwareName, IEnumerable<string> aliases)
        {
            AvClass = avClass;
            Name = softwareName;
            Aliases = aliases;
        }

        /// <summary>
        /// Aliases stays null here, and the version strings are stored as given.
        /// </summary>
        public AntiVirusDefinition(Type avClass, string softwareName, IEnumerable<string> versionPatterns, IEnumerable<string> versionStrings)
        {
            AvClass = avClass;
            Name = softwareName;
            // Null patterns are dropped first. The result is a deferred LINQ query, so new Regex
            // objects are built each time the sequence is enumerated.
            VersionPatterns = versionPatterns.Where(p => p != null).Select(p => new Regex(p, RegexOptions.IgnoreCase));
            VersionString = versionStrings;
        }

        /// <summary>
        /// Single-value form used by most catalogue entries: a null or empty alias or pattern
        /// leaves that member null. versionString is wrapped in a one-element array even when it is
        /// null; a null element concatenates as empty in MatchesName, so such an entry also matches
        /// its name followed by one trailing space.
        /// </summary>
        public AntiVirusDefinition(Type avClass, string softwareName, string aliases, string versionPattern, string versionString)
        {
            AvClass = avClass;
            Name = softwareName;
            if (!string.IsNullOrEmpty(aliases)) Aliases = new[] { aliases };
            if (!string.IsNullOrEmpty(versionPattern)) VersionPatterns = new[] { new Regex(versionPattern, RegexOptions.IgnoreCase) };

            VersionString = new[] { versionString };
        }

        /// <summary>
        /// Name-only entry: matching uses just the exact comparison with Name.
        /// </summary>
        public AntiVirusDefinition(Type avClass, string softwareName)
        {
            AvClass = avClass;
            Name = softwareName;
        }

        /// <summary>
        /// Builds the report object for one installed software record. The name and vendor come
        /// from the record, not from this entry. The version is the record's major and minor parts
        /// joined by a dot, e.g. 6 and 0 give "6.0", and a null part renders as empty, giving "6.".
        /// An exception thrown inside the target constructor surfaces wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public BaseAntiVirus CreateInstance(Software entry)
        {
            return (BaseAntiVirus)Activator.CreateInstance(AvClass, entry, entry.Name, entry.Publisher, string.Join(".", entry.MajorVersion, entry.MinorVersion));
        }

        /// <summary>
        /// Checks, in order, exact equality with Name, membership in Aliases, then Name plus a
        /// space plus each version string. All comparisons are ordinal and case-sensitive, and the
        /// first hit returns true.
        /// </summary>
        public bool MatchesName(string name)
        {
            if (Name == name) return true;
            if (Aliases != null && Aliases.Contains(name)) return true;
            if (VersionString != null && VersionString.Any() && VersionString.Any(v => Name + " " + v == name)) return true;

            return false;
        }

        /// <summary>
        /// Returns a new list on every call, in the order written below, so one caller's changes
        /// never reach another caller. The type argument decides the behaviour: GenericAntiVirus
        /// entries only carry name, vendor and version and leave UpToDate at 0, while the dedicated
        /// classes read registry values or signature files to set it.
        /// </summary>
        public static IEnumerable<AntiVirusDefinition> GetDefinitions()
        {
            var definitions = new List<AntiVirusDefinition>();

            // Five-argument form: the third value is an alias. The null pattern leaves
            // VersionPatterns unset, and the null version leaves VersionString holding a single
            // null.
            definitions.Add(new AntiVirusDefinition(typeof(Avast), "avast! Antivirus", "avast! antivirus", null, null));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "avast! Endpoint Protection Suite Plus"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "avast! File Server Security"));
            definitions.Add(new AntiVirusDefinition(typeof(Avast), "avast! Free Antivirus", "avast! antivirus", null, null));
            definitions.Add(new AntiVirusDefinition(typeof(Avast), "avast! Server Edition"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "avast! Small Office Administration"));

            definitions.Add(new AntiVirusDefinition(typeof(Avast32), "Avast32"));

            definitions.Add(new AntiVirusDefinition(typeof(Avg), "AVG", "AVG Anti-Virus Business Edition", null, null));

            // Alias-array form: the name, or any listed alias, matches this entry.
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Avira AntiVir Server",
                                                                              new[] { "Avira AntiVir Server", "Avira Server" }));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "BitDefender Security for Windows Servers"));

            definitions.Add(new AntiVirusDefinition(typeof(Ca), "CA Anti-Virus", "CA Internet Security Suite", null, null));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "ClamWin Free Antivirus"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "COMODO Internet Security"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "CounterSpy Enterprise"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Endpoint Security by Bitdefender"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "ESET Endpoint Antivirus"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "ESET File Security"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "ESET Mail Security"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "ESET Mail Security"));
            definitions.Add(new AntiVirusDefinition(typeof(Eset), "ESET NOD32 Antivirus"));

            definitions.Add(new AntiVirusDefinition(typeof(ETrust), "eTrust EZ Antivirus"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "eTrust ITM", "CA eTrustITM Agent", null, null));

            // Four-argument form: the first array becomes case-insensitive regexes and the second
            // supplies suffixes, so this entry matches its name alone or followed by " 2006" or "
            // 2007".
            definitions.Add(new AntiVirusDefinition(typeof(FSecure), "F-Secure Anti-Virus", new[] { "2006", "2007" }, new[] { "2006", "2007" }));
            definitions.Add(new AntiVirusDefinition(typeof(FSecure), "F-Secure PSB E-mail and Server Security"));
            definitions.Add(new AntiVirusDefinition(typeof(FSecure), "F-Secure PSB Server Security"));
            definitions.Add(new AntiVirusDefinition(typeof(FSecure), "F-Secure Anti-Virus for Windows Servers"));
            definitions.Add(new AntiVirusDefinition(typeof(FSecure), "F-Secure Anti-Virus for Windows Servers - Virus & Spy Protection"));
            definitions.Add(new AntiVirusDefinition(typeof(FSecure), "F-Secure Server Security Premium"));

            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "GFI Business Agent", new[] { "GFI Software VIPRE" }));
            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "GFI Business Agent Premium", new[] { "GFI Software VIPRE Premium" }));

            // The non-null pattern is compiled into VersionPatterns, and the version string "6.0"
            // lets Name + " 6.0" match as well as Name and the alias.
            definitions.Add(new AntiVirusDefinition(typeof(Kaspersky), "Kaspersky Anti-Virus", "Kaspersky Anti-Virus 6.0 for Windows Workstations", "^6[.]", "6.0"));
            definitions.Add(new AntiVirusDefinition(typeof(KasperskyWfs), "Kaspersky Anti-Virus 5.0 for Windows File Servers"));
            definitions.Add(new AntiVirusDefinition(typeof(Kaspersky), "Kaspersky Anti-Virus 6.0 for Windows Servers", "Kaspersky Anti-Virus 6.0 for Windows Servers Beta", null, null));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Kaspersky Anti-Virus 8.0 for Windows Servers Enterprise Edition"));
            definitions.Add(new AntiVirusDefinition(typeof(KasperskyP), "Kaspersky Anti-Virus Personal"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Kaspersky Endpoint Security 10 for Windows"));
            definitions.Add(new AntiVirusDefinition(typeof(Kaspersky), "Kaspersky Internet Security"));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "McAfee Virus and Spyware Protection Service"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "McAfee VirusScan Enterprise", "McAfee VirusScan Enterprise+AntiSpyware Enterprise", null, null));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Microsoft Forefront Client Security",
                                                                              new[] { "Microsoft Forefront Client Security Antimalware Service",
                                                                                      "Microsoft Forefront Client Security State Assessment Service" }));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Microsoft Security Essentials"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Norman Endpoint Protection"));

            definitions.Add(new AntiVirusDefinition(typeof(Norton), "Norton Internet Security", "Norton AntiVirus", "^1[234][.]", "2006"));
            // A null alias leaves Aliases null, while the pattern and version string are still
            // stored.
            definitions.Add(new AntiVirusDefinition(typeof(PandaAdminSecure), "Panda AdminSecure", null, "^4[.]", "2006"));
            definitions.Add(new AntiVirusDefinition(typeof(Panda), "Panda Antivirus 2007", "Panda Antivirus", "2.0.", "2007"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Panda Endpoint Protection"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Panda Security for Exchange Servers"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Panda Security for File Servers"));
            definitions.Add(new AntiVirusDefinition(typeof(Panda), "Panda Titanium 2006 Antivirus + Antispyware"));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Rising Antivirus"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Rising Internet Security"));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Sunbelt Enterprise Agent", "Sunbelt VIPRE", null, null));
                        
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Symantec Antivirus Corp Edition"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Symantec Endpoint Protection"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Symantec Endpoint Protection Client"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Symantec Endpoint Protection Small Business Edition"));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "System Center 2012 Endpoint Protection"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "System Center Endpoint Protection"));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Sophos Anti-Virus"));

            definitions.Add(new AntiVirusDefinition(typeof(TrendSmb), "Trend Micro AntiVirus"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro Client Server Messaging Suite"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro Client/Server Security Agent"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro Client Server Suite"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro Internet Security"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro OfficeScan Agent"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro OfficeScan Client",
                                                                              new[] { "Trend Micro OfficeScan Antivirus", "Trend Micro OfficeScan Antivirus Antivirus", "Trend Micro OfficeScan Virenschutz" }));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro OfficeScan Corporate Edition"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro OfficeScan Server"));
            // Two patterns paired with two version strings. MatchesName reads only the strings,
            // giving matches for Name alone or followed by " 2006" or " 2007".
            definitions.Add(new AntiVirusDefinition(typeof(Trend), "Trend Micro PC-cillin Internet Security", new[] { "^14[.]", "^15[.]" }, new[] { "2006", "2007" }));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro Security Agent",
                                                                              new[] { "Trend Micro Worry-Free Business Security Agent", "Trend Micro Deep Security Agent" }));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro ServerProtect", new[] { "Trend Micro ServerProtect Normal Server" }));
            definitions.Add(new AntiVirusDefinition(typeof(TrendSmb), "Trend Micro Security Server for SMB"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Trend Micro Titanium"));

            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "VIPRE Antivirus"));
            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "VIPRE Business Agent"));
            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "VIPRE Business Online"));
            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "VIPRE Business Premium"));
            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "VIPRE Enterprise Premium"));
            definitions.Add(new AntiVirusDefinition(typeof(Vipre), "VIPRE Enterprise"));

            definitions.Add(new AntiVirusDefinition(typeof(GenericAntiVirus), "Webroot SecureAnywhere"));

            return definitions;
        }
    }
}

/*
 * Represents a machine by computer name and optional domain, and compares, orders and hashes it
 * without regard to case through cached upper-case copies of both names. Equality and ordering
 * look at the domain only when both sides have one. The static members look up the local machine's
 * names once through GetComputerNameEx and the IP global properties, then cache them. LocalMachine
 * builds one shared instance from those names, and the setters refuse to rename that instance
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;    // Required for StringBuilder.
using System.Net.NetworkInformation;    // Required for IPGlobalProperties.

using System.Collections.Generic;

namespace VallaDex
{
    public class MachineName : IComparable<MachineName>, IEqualityComparer<MachineName>
    {
        private string _ComputerName = "";
        private string _DomainName = "";

        /// <summary>
        /// Upper-case copies used by CompareTo, Equals and GetHashCode; null means not yet
        /// computed, and the setters reset them to null whenever the matching name changes.
        /// </summary>
        private string _ComputerNameUpper;
        private string _DomainNameUpper;

        public MachineName(string ComputerName)
        {
            this.ComputerName = ComputerName;
        }

        public MachineName(string DomainName, string ComputerName)
        {
            this.DomainName = DomainName;
            this.ComputerName = ComputerName;
        }

        public MachineName()
        {
        }

        /// <summary>
        /// Retrieves the DNS domain name for the local machine. Returns the local machine name if no global domain
        /// is registered.
        /// </summary>
        /// <returns>The DNS domain name for the local machine.</returns>
        public static string GetComputerDomainName()
        {
            // Conceptually similar to Win API Process.HostName except this function does not return localhost if the machine has no registered domain name.
            string ComputerDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            // A blank domain falls back to the machine name, so LocalMachine can end up with a
            // DomainName equal to its computer name rather than an empty one.
            if (string.IsNullOrWhiteSpace(ComputerDomainName) == true)
            {
                return LocalMachineName;
            }
            else
            {
                return ComputerDomainName;
            }
        }

        public string ComputerName
        {
            get
            {
                return _ComputerName;
            }
            set
            {
                // Null is stored as "", so the getters never return null and ToUpperInvariant in
                // the upper-case getters cannot fail on a missing name.
                value = value ?? "";

                if (value != _ComputerName)
                {
                    // _LocalMachine is checked first because the LocalMachine getter constructs
                    // its own instance through this setter while the field is still null; calling
                    // LocalMachine here at that moment would start another construction and
                    // recurse.
                    if (_LocalMachine != null && this == LocalMachine)
                    {
                        throw new ApplicationException("The Computer Name cannot be altered for the local machine. ");
                    }

                    // The cached copy is cleared only on a real change, so assigning the same
                    // value keeps it.
                    _ComputerNameUpper = null;
                }

                _ComputerName = value;
            }
        }

        public string DomainName
        {
            get
            {
                return _DomainName;
            }
            set
            {
                value = value ?? "";

                if (value != _DomainName)
                {
                    if (_LocalMachine != null && this == LocalMachine)
                    {
                        throw new ApplicationException("The Domain Name cannot be altered for the local machine. ");
                    }

                    _DomainNameUpper = null;
                }

                _DomainName = value;
            }
        }

        public bool IncludeDomainInDisplayName { get; set; }

        public string DisplayName
        {
            get
            {
                // For example, DomainName "CORP" and ComputerName "PC1" give "CORP\PC1" with the
                // flag set, and "PC1" without it or with a blank domain.
                if ((IncludeDomainInDisplayName == true) && (string.IsNullOrWhiteSpace(DomainName) == false))
                {
                    return DomainName + @"\" + ComputerName;
                }

                return ComputerName;
            }
        }

        public string ComputerNameUpper
        {
            get
            {
                if (_ComputerNameUpper == null)
                {
                    _ComputerNameUpper = ComputerName.ToUpperInvariant();
                }

                return _ComputerNameUpper;
            }
        }

        public string DomainNameUpper
        {
            get
            {
                if (_DomainNameUpper == null)
                {
                    _DomainNameUpper = DomainName.ToUpperInvariant();
                }

                return _DomainNameUpper;
            }
        }

        public int CompareTo(MachineName other)
        {
            // The domain decides the order only when both sides have one, so "CORP\PC1" and a
            // domainless "PC1" are ordered by computer name alone and compare as 0.
            if (string.IsNullOrWhiteSpace(DomainName) == false && string.IsNullOrWhiteSpace(other.DomainName) == false)
            {
                int i = this.DomainNameUpper.CompareTo(other.DomainNameUpper);

                if (i != 0)
                {
                    return i;
                }
            }

            return this.ComputerNameUpper.CompareTo(other.ComputerNameUpper);
        }



        #region "Statics"

        private static string _LocalMachineName;

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref int lpnSize);

        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS = 0,
            ComputerNameDnsHostname = 1,
            ComputerNameDnsDomain = 2,
            ComputerNameDnsFullyQualified = 3,
            ComputerNamePhysicalNetBIOS = 4,
            ComputerNamePhysicalDnsHostname = 5,
            ComputerNamePhysicalDnsDomain = 6,
            ComputerNamePhysicalDnsFullyQualified = 7,
            ComputerNameMax = 8
        }

        public static string LocalMachineName
        {
            get
            {
                if (_LocalMachineName == null)
                {
                    // The buffer's capacity is passed in as the size; the API writes the name into
                    // the buffer and updates size.
                    const int ComputerNameMax = 1024;

                    StringBuilder Buffer = new StringBuilder(ComputerNameMax);
                    int size = Buffer.Capacity;

                    // The physical DNS host name is this node's own name, never a cluster's
                    // virtual name.
                    if (GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, Buffer, ref size) == false)
                    {
                        // On failure the cached name becomes "(unknown)", and it is never looked
                        // up again, because the field is then non-null.
                        Buffer.Append("(unknown)");
                    }

                    _LocalMachineName = Buffer.ToString();
                }

                return _LocalMachineName;
            }
        }

        private static string _LocalMachineClusterName;
        public static string LocalMachineClusterName
        {
            get
            {
                if (_LocalMachineClusterName == null)
                {
                    const int ComputerNameMax = 1024;

                    StringBuilder Buffer = new StringBuilder(ComputerNameMax);
                    int size = Buffer.Capacity;

                    // The non-physical DNS host name can differ from the physical one when a
                    // cluster name is in use.
                    if (GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname, Buffer, ref size) == true)
                    {
                        _LocalMachineClusterName = Buffer.ToString();

                        // Matching the physical name without regard to case means no separate
                        // cluster name, so "" is cached; for example, "NODE1" against "node1"
                        // gives "", while "SQLCLUSTER" against "NODE1" keeps "SQLCLUSTER".
                        if (_LocalMachineClusterName.ToUpperInvariant() == LocalMachineName.ToUpperInvariant())
                        {
                            _LocalMachineClusterName = "";
                        }
                    }
                    else
                    {
                        // A failed call also caches "", so the lookup is not repeated and
                        // LocalMachine falls back to the physical name.
                        _LocalMachineClusterName = "";
                    }
                }

                return _LocalMachineClusterName;
            }
        }

        private static MachineName _LocalMachine;
        public static MachineName LocalMachine
        {
            get
            {
                if (_LocalMachine == null)
                {
                    // Use Cluster Name if running in a cluster.
                    string localMachineName = MachineName.LocalMachineName;
                    // A non-empty cluster name takes precedence, so on a cluster node LocalMachine
                    // carries the cluster's name rather than the node's.
                    if (!string.IsNullOrWhiteSpace(LocalMachineClusterName))
                    {
                        localMachineName = MachineName.LocalMachineClusterName;
                    }
                    // Constructed while _LocalMachine is still null, so the setter guard lets the
                    // names through; after this assignment any change to either name on this
                    // instance throws.
                    _LocalMachine = new MachineName(MachineName.GetComputerDomainName(), localMachineName);
                }

                return _LocalMachine;
            }
        }

        /// <summary>
        /// Checks to see if the specified <see cref="MachineName"/> objects are equal.
        /// </summary>
        /// <param name="x"><see cref="MachineName"/> to compare with <paramref name="y"/>.</param>
        /// <param name="y"><see cref="MachineName"/> to compare with <paramref name="x"/>.</param>
        /// <returns><c>true</c> if the upper-case names match; the domain names are compared only when both
        /// <paramref name="x"/> and <paramref name="y"/> have one.</returns>
        public bool Equals(MachineName x, MachineName y)
        {
            // When both have a domain, the joined names must match, so "CORP\PC1" and "LAB\pc1"
            // differ while "corp\pc1" and "CORP\PC1" are equal.
            if (string.IsNullOrWhiteSpace(x.DomainName) == false && string.IsNullOrWhiteSpace(y.DomainName) == false)
            {
                return (x.DomainNameUpper + @"\" + x.ComputerNameUpper).Equals(y.DomainNameUpper +
                                                                               @"\" + y.ComputerNameUpper);
            }

            // With a domain missing on either side, only computer names count, which keeps Equals
            // consistent with the domain-free hash below.
            return x.ComputerNameUpper.Equals(y.ComputerNameUpper);
        }

        public int GetHashCode(MachineName obj)
        {
            // The domain is left out of the hash, because Equals ignores a domain that only one
            // side has. So "D\PC1" and "PC1" are equal and hash alike.
            return obj.ComputerNameUpper.GetHashCode();
        }

        #endregion
    }
}

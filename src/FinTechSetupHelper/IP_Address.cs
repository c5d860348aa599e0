using System;
using System.Net;

namespace FinTechSetupHelper
{
    /// <summary>
    /// Holds an address with its adapter label for the selection prompts.
    /// </summary>
    public struct IP_Address : IEquatable<IP_Address>
    {
        public string Description { get; set; }
        public IPAddress Address { get; set; }

        public override string ToString()
        {
            return string.Format("({0}::{1})", Description, Address);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            IP_Address other = (IP_Address)obj;
            return (Description == other.Description) && Equals(Address, other.Address);
        }

        public bool Equals(IP_Address ipa)
        {
            return (Description == ipa.Description) && Equals(Address, ipa.Address);
        }

        public override int GetHashCode()
        {
            // Hash comes from ValueType, not from the two compared fields, so it may not agree
            // with Equals.
            return base.GetHashCode();
        }

        public static bool operator ==(IP_Address lipa, IP_Address ripa)
        {
            return (ripa.Description == lipa.Description) && Equals(ripa.Address, lipa.Address);
        }

        public static bool operator !=(IP_Address lipa, IP_Address ripa)
        {
            return (ripa.Description != lipa.Description) || !Equals(ripa.Address, lipa.Address);
        }
    }
}

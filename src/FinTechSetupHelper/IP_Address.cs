/*
 * A value type that pairs an adapter label with one IPv4 address; the setup helper fills a
 * dictionary of these and offers each address to the user. Both Equals overloads and the operators
 * use one rule: the labels must be equal strings, and the addresses must be equal under
 * object.Equals, which IPAddress overrides to compare address values.
 */
using System;
using System.Net;

namespace FinTechSetupHelper
{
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
            // The static object.Equals call counts two null addresses as equal and avoids calling
            // a method on a null address.
            return (Description == other.Description) && Equals(Address, other.Address);
        }

        public bool Equals(IP_Address other)
        {
            return (Description == other.Description) && Equals(Address, other.Address);
        }

        public override int GetHashCode()
        {
            // ValueType hashes the field values, so entries that are equal hash alike.
            return base.GetHashCode();
        }

        public static bool operator ==(IP_Address left, IP_Address right)
        {
            return (right.Description == left.Description) && Equals(right.Address, left.Address);
        }

        public static bool operator !=(IP_Address left, IP_Address right)
        {
            // Exactly the negation of ==: the values differ if either the label or the address
            // differs.
            return (right.Description != left.Description) || !Equals(right.Address, left.Address);
        }
    }
}

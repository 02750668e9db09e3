/*
 * Describes one way to reach a host as an IP, a protocol and a port, and turns it into a Uri or
 * UriBuilder for a target path once all three are set. Equality and hashing use only those three
 * values, so two instances with equal values act as the same key in sets and dictionaries. The
 * class can also be passed as its own IEqualityComparer, which hands off to those same members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using static TALDEZA.LanteTro.Util;

namespace TALDEZA.LanteTro
{
    public class CommunicationMethod : IEquatable<CommunicationMethod>, IEqualityComparer<CommunicationMethod>
    {
        public const string COMM_METHOD_NOT_VALID_URI = "Connection Failed";
        public const string COMM_METHOD_NOT_VALID_URI_BUILDER = "Connection Failed";

        public string IP { get; set; }
        public string Protocol { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// A null or empty IP or Protocol, or a Port of 0, makes the method invalid;
        /// Util.BestCommunicationMethodAsync returns such an empty instance when no probed port
        /// answers.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(this.IP) || string.IsNullOrEmpty(this.Protocol) || this.Port == 0)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Goes through UriBuilder, so both calls reject an invalid method with a plain Exception
        /// before any Uri is built.
        /// </summary>
        public Uri MakeUri(string target)
        {
            if (!IsValid)
                throw new Exception(COMM_METHOD_NOT_VALID_URI);
            return this.UriBuilder(target).Uri;
        }

        public UriBuilder UriBuilder(string target)
        {
            if (!IsValid)
                throw new Exception(COMM_METHOD_NOT_VALID_URI_BUILDER);
            return new UriBuilder(this.Protocol, this.IP, this.Port, target);
        }

        public bool Equals(CommunicationMethod other)
        {
            if (other == null)
                return false;
            return (other.IP == this.IP &&
                    other.Protocol == this.Protocol &&
                    other.Port == this.Port);
        }

        public bool Equals(CommunicationMethod x, CommunicationMethod y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(CommunicationMethod obj)
        {
            return obj.GetHashCode();
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null fields hash as 0, which matches Equals treating two null fields as equal;
                // unchecked lets the multiply by 397 wrap instead of throwing on overflow.
                int hash = this.IP != null ? this.IP.GetHashCode() : 0;
                hash = (hash * 397) ^ (this.Protocol != null ? this.Protocol.GetHashCode() : 0);
                return (hash * 397) ^ this.Port;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CommunicationMethod);
        }
    }
}

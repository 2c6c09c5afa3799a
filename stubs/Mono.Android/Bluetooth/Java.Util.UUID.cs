// Stand-in for Mono.Android's Java.Util.UUID (as Android.Bluetooth uses it): a 128-bit id, compared by value, written in lower case.
using System;

namespace Java.Util
{
    public sealed class UUID
    {
        readonly Guid value;

        UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            return new UUID(Guid.Parse(name));
        }

        public override string ToString()
        {
            return value.ToString();
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}

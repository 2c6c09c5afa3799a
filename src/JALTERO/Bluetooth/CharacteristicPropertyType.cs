/*
 * Bluetooth characteristic properties as bit flags, so one value can combine several, for example
 * Read | Notify = 2 + 16 = 18.
 */
using System;

namespace JALTERO.Bluetooth
{
    [Flags]
    public enum CharacteristicPropertyType
    {
        Broadcast = 1,
        Read = 2,
        AppleWriteWithoutResponse = 4,
        WriteWithoutResponse = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128,
        NotifyEncryptionRequired = 256,
        IndicateEncryptionRequired = 512,
    }
}

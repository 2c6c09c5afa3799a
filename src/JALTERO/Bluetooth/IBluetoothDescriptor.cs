/*
 * An empty interface that asks nothing of its implementers.
 */
namespace JALTERO.Bluetooth
{
    public interface IBluetoothDescriptor
    {
    }
}

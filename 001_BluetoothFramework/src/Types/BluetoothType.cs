/*
 * Tells sessions apart by radio type: Low Energy or Classic.
 */
namespace BluetoothFramework.Types
{
    public enum BluetoothType
    {
        LE,
        Classic
    }
}

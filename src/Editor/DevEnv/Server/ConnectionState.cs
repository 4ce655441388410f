/*
 * Connection state values; None is zero, so an unset field reads as None.
 */
namespace App
{
    internal enum ConnectionState
    {
        None = 0,
        Connected = 1,
        Pending = 2,
        Failed = 3
    }
}

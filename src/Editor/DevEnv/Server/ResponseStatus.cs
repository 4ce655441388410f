/*
 * Server status values (default, started, stopped and error), with Default as zero.
 */
namespace App
{
    internal enum ResponseStatus
    {
        Default = 0,
        Started = 1,
        Stopped = 2,
        Error = 3
    }
}

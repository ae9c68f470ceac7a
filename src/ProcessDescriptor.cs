/*
 * Pairs a process id with the name shown for that process.
 */
namespace CalmeNix
{
    internal sealed class ProcessDescriptor
    {
        public int ProcessId { get; set; }

        public string DisplayName { get; set; }
    }
}

/*
 * An immutable snapshot of how many MCUs a list holds and whether it is still loading.
 */
namespace VisualGDB.WPF.Embedded
{
    public struct MCUListState
    {
        public readonly int MCUCount;
        private readonly bool isLoading;

        public bool IsLoading => isLoading;
        /// <summary>
        /// A list that is still loading never counts as empty, even with zero MCUs, so "empty"
        /// means a finished load that found nothing.
        /// </summary>
        public bool IsEmpty => (MCUCount == 0 && !IsLoading);

        public MCUListState(int count, bool isLoading)
        {
            MCUCount = count;
            this.isLoading = isLoading;
        }
    }
}

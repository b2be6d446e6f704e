/*
 * Wraps ObservableCollection so that clearing, removing by index, adding and indexed reads and
 * writes each run under one private lock, keeping calls from several threads from interleaving.
 */
using System.Collections.ObjectModel;

namespace CyraZo.CustomClass.Collection
{
    public class ParallelObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Collection-change notifications are raised inside this lock, so event handlers run while
        /// it is held.
        /// </summary>
        private readonly object _lock = new object();

        #region Parallel Operation

        public void ParallelClear()
        {
            lock (_lock)
            {
                Clear();
            }
        }

        public void ParallelRemoveAt(int index)
        {
            lock (_lock)
            {
                RemoveAt(index);
            }
        }

        public void ParallelAdd(T item)
        {
            lock (_lock)
            {
                base.Add(item);
            }
        }

        #endregion
        /// <summary>
        /// Declared with new, so the lock applies only when the variable's type is this class.
        /// </summary>
        public new T this[int index]
        {
            get { lock (_lock) { return base[index]; } }
            set { lock (_lock) { base[index] = value; } }
        }
    }
}

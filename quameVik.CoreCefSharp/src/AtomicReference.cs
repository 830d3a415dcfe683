/*
 * Holds one reference shared across threads, read and written with volatile semantics and replaced
 * atomically through Interlocked.
 */
using System.Threading;

namespace quameVik.CoreCefSharp
{
    internal class AtomicReference<T> where T : class
    {
        private T _value;

        public AtomicReference(T initialValue = null)
        {
            _value = initialValue;
        }

        public T Value
        {
            get
            {
                return Volatile.Read(ref _value);
            }
            set
            {
                Volatile.Write(ref _value, value);
            }
        }

        // Compare-and-swap (CAS)
        public bool CompareExchange(ref T currentValue, T newValue)
        {
            var current = currentValue;
            // Stores newValue only if the field still holds current; the == compares references,
            // so true means the swap took place.
            return Interlocked.CompareExchange(ref _value, newValue, current) == current;
        }
        public T Exchange(T newValue)
        {
            // Returns the reference that was stored before the swap.
            return Interlocked.Exchange(ref _value, newValue);
        }
    }
}

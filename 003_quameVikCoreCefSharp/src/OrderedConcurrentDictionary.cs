using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace quameVik.CoreCefSharp
{
    internal class OrderedConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, Node> _dictionary = new ConcurrentDictionary<TKey, Node>();
        private Node _head;
        private Node _tail;

        public TValue this[TKey key]
        {
            get
            {
                if (_dictionary.TryGetValue(key, out var node))
                {
                    return node.Value;
                }
                else
                {
                    throw new KeyNotFoundException($"Key '{key}' not found.");
                }
            }
            set
            {
                var newNode = new Node { Key = key, Value = value };
                // 添加或更新节点
                _dictionary.AddOrUpdate(key, newNode, (k, oldNode) =>
                {
                    oldNode.Value = value; // 更新值
                    return oldNode;
                });
            }
        }

        public bool TryAdd(TKey key, TValue value)
        {
            var newNode = new Node { Key = key, Value = value };
            if (_dictionary.TryAdd(key, newNode)) // 原子操作
            {
                // 插入链表尾部（精确维护并发顺序）
                Node current;
                do
                {
                    current = _tail ?? _head;
                    newNode.Next = null;
                } while (current != null &&
                        Interlocked.CompareExchange(ref current.Next, newNode, null) != null);

                if (current == _tail)
                    Volatile.Write(ref _tail, newNode); // 更新尾节点
                if (_head == null)
                    Interlocked.CompareExchange(ref _head, newNode, null); // 初始化头节点
                return true;
            }
            return false;
        }

        public bool TryRemove(TKey key)
        {
            if (_dictionary.TryRemove(key, out var removedNode))
            {
                return true;
            }
            return false;
        }

        public void Clear()
        {
            _dictionary.Clear();
            _head = null;
            _tail = null;
        }

        public int Count => _dictionary.Count;
        /// <summary>
        /// Enumerates the items in insertion order
        /// </summary>
        /// <returns></returns>
        public IEnumerable<KeyValuePair<TKey, TValue>> GetOrderedItems()
        {
            var current = Volatile.Read(ref _head); // 原子读取保证可见性
            while (current != null)
            {
                if (_dictionary.TryGetValue(current.Key, out var node))
                {
                    yield return new KeyValuePair<TKey, TValue>(current.Key, node.Value);
                }
                current = current.Next;
            }
        }

        private class Node
        {
            public TKey Key;
            public TValue Value;
            public Node Next;
        }
    }
}

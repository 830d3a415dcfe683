/*
 * Keeps a ConcurrentDictionary of nodes plus a singly linked list of the same nodes in insertion
 * order. Writers update both under one lock, while lookups, Count and enumeration read without
 * locking. Overwriting a key changes its value in place and keeps its position, but removing and
 * re-adding moves it to the end: add A, B, C, remove A, add A gives B, C, A.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace quameVik.CoreCefSharp
{
    internal class OrderedConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, Node> _dictionary = new ConcurrentDictionary<TKey, Node>();
        private readonly object _sync = new object();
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
                // 添加或更新节点，新节点插入链表尾部
                lock (_sync)
                    if (_dictionary.AddOrUpdate(key, newNode, (k, oldNode) =>
                    {
                        // The existing node is kept so its list position stays the same.
                        // AddOrUpdate returns newNode only when the key was absent, and only then
                        // is the node appended.
                        oldNode.Value = value; // 更新值
                        return oldNode;
                    }) == newNode)
                        Append(newNode);
            }
        }

        public bool TryAdd(TKey key, TValue value)
        {
            var newNode = new Node { Key = key, Value = value };
            lock (_sync) // 字典与链表一起更新，保持插入顺序
                if (_dictionary.TryAdd(key, newNode))
                {
                    Append(newNode); // 插入链表尾部
                    return true;
                }
            return false;
        }

        private void Append(Node node)
        {
            // An empty list has a null tail, so the node becomes the head; the head is published
            // with Volatile.Write because enumeration reads it without the lock.
            if (_tail == null)
                Volatile.Write(ref _head, node);
            else
                _tail.Next = node;
            _tail = node;
        }

        public bool TryRemove(TKey key)
        {
            lock (_sync)
                if (_dictionary.TryRemove(key, out var removedNode))
                {
                    // 从链表中摘除节点
                    Node previous = null, current = _head;
                    // Under the lock every node in the dictionary is also in the list, so this
                    // walk reaches the node before passing the tail; its cost grows with the
                    // number of entries.
                    while (current != removedNode)
                    {
                        previous = current;
                        current = current.Next;
                    }
                    if (previous == null)
                        Volatile.Write(ref _head, removedNode.Next);
                    else
                        previous.Next = removedNode.Next;
                    if (_tail == removedNode)
                        _tail = previous;
                    return true;
                }
            return false;
        }

        public void Clear()
        {
            lock (_sync)
            {
                _dictionary.Clear();
                _head = null;
                _tail = null;
            }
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
                // Nodes whose key was removed or cleared during the walk are skipped, and each
                // value comes from the dictionary's current node.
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

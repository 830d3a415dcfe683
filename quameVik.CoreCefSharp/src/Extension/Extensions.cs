using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace quameVik.CoreCefSharp.Extension
{
    public static class Extensions
    {
        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static string NullIfEmpty(this string value) => string.IsNullOrEmpty(value) ? null : value;

        public static bool EqualsIgnoreCase(this string value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static bool StartsWithIgnoreCase(this string value, string prefix) =>
            value != null && prefix != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        public static bool ContainIgnoreCase(this string value, string part) =>
            value != null && part != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// A URL as the browser takes it: one with a scheme stays as it is, a path to a file becomes a
        /// file: URL, and anything else, such as "www.example.com", gets http://.
        /// </summary>
        public static string FormatUrl(this string url)
        {
            if (url.IsEmpty())
                return url;
            url = url.Trim();
            if (url.IndexOf("://", StringComparison.Ordinal) > 0 || url.StartsWithIgnoreCase("about:")
                || url.StartsWithIgnoreCase("javascript:") || url.StartsWithIgnoreCase("mailto:") || url.StartsWithIgnoreCase("data:"))
                return url;
            if (Path.IsPathRooted(url) || File.Exists(url))
                return new Uri(Path.GetFullPath(url)).AbsoluteUri;
            return "http://" + url;
        }

        /// <summary>
        /// The MD5 of the text's UTF-8 bytes, in lowercase hex.
        /// </summary>
        public static string Md5(this string value)
        {
            using (var md5 = MD5.Create())
                return WebView2Common.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }

        /// <summary>
        /// Adds the key or replaces its value; true when the key was new.
        /// </summary>
        public static bool AddValue<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary == null || key == null)
                return false;
            lock (dictionary)
            {
                bool added = !dictionary.ContainsKey(key);
                dictionary[key] = value;
                return added;
            }
        }

        /// <summary>
        /// The key's value, or the default when the dictionary or the key is missing.
        /// </summary>
        public static TValue GetValue<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary == null || key == null)
                return default;
            lock (dictionary)
                return dictionary.TryGetValue(key, out var value) ? value : default;
        }

        public static bool RemoveKey<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary == null || key == null)
                return false;
            lock (dictionary)
                return dictionary.Remove(key);
        }

        /// <summary>
        /// A copy to enumerate while the original changes.
        /// </summary>
        public static Dictionary<TKey, TValue> Cloneable<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
        {
            lock (dictionary)
                return new Dictionary<TKey, TValue>(dictionary);
        }

        /// <summary>
        /// Runs the action on the control's UI thread: at once when already there, else queued.
        /// </summary>
        public static IAsyncResult InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                return control.BeginInvoke(action);
            action();
            return null;
        }

        /// <summary>
        /// Runs the action on the control's UI thread and waits for it.
        /// </summary>
        public static object InvokeSyncOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                return control.Invoke(action);
            action();
            return null;
        }

        /// <summary>
        /// For controls that implement ISupportInitialize explicitly.
        /// </summary>
        public static void BeginInit(this Control control) => (control as ISupportInitialize)?.BeginInit();

        public static void EndInit(this Control control) => (control as ISupportInitialize)?.EndInit();
    }
}

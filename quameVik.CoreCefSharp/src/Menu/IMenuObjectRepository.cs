using System.Collections.Generic;
using System.Threading.Tasks;

namespace quameVik.CoreCefSharp.Menu
{
    /// <summary>
    /// The caller's context menu methods, handed in through WebView2Control.MenuObjectRepository: each
    /// menu item's name maps to the method to call and the object it is called on.
    /// </summary>
    public interface IMenuObjectRepository
    {
        string RegisterMenuName { get; }

        IDictionary<string, KeyValuePair<string, object>> MenuMethods { get; }

        void UnRegister(string name);

        Task<bool> TryCallMethodAsync(string methodName, object target);
    }
}

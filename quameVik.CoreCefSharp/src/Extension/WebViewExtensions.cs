using Microsoft.Web.WebView2.WinForms;
using quameVik.CoreCefSharp.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Web;

namespace quameVik.CoreCefSharp.Extension
{
    public static class WebViewExtensions
    {
        /// <summary>
        /// The statement that calls a page's JavaScript method with the arguments written as
        /// JavaScript literals, e.g. <c>method("a", 1);</c>. The second form reaches the method through
        /// window, <c>window["method"]("a", 1);</c>, for when a name in the calling script hides it.
        /// </summary>
        public static string GetScriptForJavascriptMethodWithArgs(string method, object[] args, bool isRetry)
        {
            string target = method.Trim();
            if (isRetry)
                target = "window" + string.Concat(target.Split('.').Select(name => "[" + HttpUtility.JavaScriptStringEncode(name, true) + "]"));
            return $"{target}({string.Join(", ", (args ?? new object[0]).Select(ToJavascriptLiteral))});";
        }

        /// <summary>
        /// Runs the method call in the page and answers the script it ran.
        /// </summary>
        public static string ExecuteScriptAsync(this WebView2 webView, string method, params object[] args)
        {
            string script = GetScriptForJavascriptMethodWithArgs(method, args, false);
            _ = webView.ExecuteScriptAsync(script);
            return script;
        }

        private static string ToJavascriptLiteral(object arg)
        {
            switch (arg)
            {
                case null:
                    return "null";
                case bool b:
                    return b ? "true" : "false";
                case JsonNode json:
                    return JsonParser.SaveString(json);
                case IFormattable number when !(arg is Enum):
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return HttpUtility.JavaScriptStringEncode(arg.ToString(), true);
            }
        }
    }
}

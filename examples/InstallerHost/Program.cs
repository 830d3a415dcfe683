// Does the installer's part for the custom actions: makes a Session from NAME=value arguments,
// calls the named [CustomAction] and prints its result and INSTALLFOLDER afterwards.
// Usage: InstallerHost.exe ACTION [NAME=value ...]
using System;
using Microsoft.Deployment.WindowsInstaller;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: InstallerHost ACTION [NAME=value ...]");
            return 2;
        }
        var session = new Session();
        for (int i = 1; i < args.Length; i++)
        {
            int eq = args[i].IndexOf('=');
            if (eq > 0) session[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
        }
        var action = typeof(CustomAction1.CustomActions).GetMethod(args[0]);
        if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
        {
            Console.WriteLine($"no custom action {args[0]}");
            return 2;
        }
        var result = (ActionResult)action.Invoke(null, new object[] { session });
        Console.WriteLine($"{args[0]}: {result}");
        Console.WriteLine($"INSTALLFOLDER={session["INSTALLFOLDER"]}");
        return 0;
    }
}

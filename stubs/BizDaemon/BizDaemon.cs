// Stand-in for the watched service's program (BizDaemon.exe), which is not part of this project:
// a ServiceBase program that does nothing until it is stopped.
using System.ServiceProcess;

class BizDaemon : ServiceBase
{
    static void Main()
    {
        Run(new BizDaemon());
    }
}

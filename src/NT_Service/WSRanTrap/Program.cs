/*
 * Entry point that hands one WSRanTrap instance to the Windows service control manager to run.
 */
using System.ServiceProcess;

namespace WSRanTrap
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new WSRanTrap() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}

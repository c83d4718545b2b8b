/*
 * Runs the relay service from a console, stopping when Enter is pressed, when a user session is
 * interactive; otherwise runs it under the Windows service controller.
 */
using System;
using System.ServiceProcess;

internal static class Program
{
    private static void Main(string[] args)
    {
        RelayService service = new RelayService();
        if (Environment.UserInteractive)
        {
            service.RunInteractive(args);
        }
        else
        {
            ServiceBase.Run(new ServiceBase[]
              {service});
        }
    }
}

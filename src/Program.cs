using System;
using System.ServiceProcess;

internal static class Program
{
    private static void Main(string[] args)
    {
        RelayService ms = new RelayService();
        if (Environment.UserInteractive)
        {
            ms.RunInteractive(args);
        }
        else
        {
            ServiceBase.Run(new ServiceBase[]
              {ms});
        }
    }
}

using System;
using Autofac;


namespace Oblatix.CyveTor.Server.ActiveDirectory
{
  public static class ActiveDirectoryConfigurationExtensions
  {
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
      // Outside Windows nothing is registered, so resolving IActiveDirectoryApi there fails.
      if (OperatingSystem.IsWindows())
      {
        builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
      }

      return builder;
    }
  }
}

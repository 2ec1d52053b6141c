/*
 * Registers the Windows directory implementation with Autofac as IActiveDirectoryApi, and only
 * when the process runs on Windows.
 */
using System;
using Autofac;


namespace Oblatix.CyveTor.Server.ActiveDirectory
{
  public static class ActiveDirectoryConfigurationExtensions
  {
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
      // Outside Windows the directory stand-in (UsersModule) serves IActiveDirectoryApi.
      if (OperatingSystem.IsWindows())
      {
        // SingleInstance shares one WindowsActiveDirectoryApi across every resolve.
        builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
      }

      // Returning the builder lets registrations be chained.
      return builder;
    }
  }
}

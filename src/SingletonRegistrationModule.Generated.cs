/*
 * Registers two components with an Autofac container, each shared as one instance, when the module
 * loads.
 */
using Autofac;

internal class SingletonRegistrationModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        Autofac.RegistrationExtensions.RegisterType<LazyLoader>(builder).SingleInstance();
        // This registration answers only requests for IServiceStore, not for ServiceStore itself.
        Autofac.RegistrationExtensions.RegisterType<ServiceStore>(builder).As<IServiceStore>().SingleInstance();
    }
}

using System;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console.Cli;

namespace Mirivio.Hosting.Spectre
{
    // Spectre's registrations into a service collection, as DbMgr's Infrastructure does it.
    internal sealed class TypeRegistrar(IServiceCollection builder) : ITypeRegistrar
    {
        public ITypeResolver Build()
        {
            return new TypeResolver(builder.BuildServiceProvider());
        }

        public void Register(Type service, Type implementation)
        {
            builder.AddSingleton(service, implementation);
        }

        public void RegisterInstance(Type service, object implementation)
        {
            builder.AddSingleton(service, implementation);
        }

        public void RegisterLazy(Type service, Func<object> func)
        {
            ArgumentNullException.ThrowIfNull(func);
            builder.AddSingleton(service, provider => func());
        }
    }

    internal sealed class TypeResolver(IServiceProvider provider) : ITypeResolver, IDisposable
    {
        public object Resolve(Type type)
        {
            return type == null ? null : provider.GetService(type);
        }

        public void Dispose()
        {
            (provider as IDisposable)?.Dispose();
        }
    }
}

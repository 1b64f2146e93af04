/*
 * Adapts Spectre.Console's type registration to Microsoft dependency injection. Every registration
 * becomes a singleton, and Build turns the collected services into a provider wrapped in a
 * TypeResolver.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console.Cli;

namespace DbMgr.Infrastructure;

internal class TypeRegistrar(IServiceCollection builder) : ITypeRegistrar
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

    /// <summary>
    /// The factory runs when the service is first resolved, not at registration, and as a singleton
    /// its result is reused after that.
    /// </summary>
    public void RegisterLazy(Type service, Func<object> func)
    {
        if (func == null)
        {
            throw new ArgumentNullException(nameof(func));
        }

        builder.AddSingleton(service, provider => func());
    }
}

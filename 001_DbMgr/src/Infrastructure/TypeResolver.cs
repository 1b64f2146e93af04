/*
 * Resolves Spectre.Console types from the built service provider.
 */
using System;
using Spectre.Console.Cli;

namespace DbMgr.Infrastructure;

internal sealed class TypeResolver : ITypeResolver, IDisposable
{
    private readonly IServiceProvider _provider;

    public TypeResolver(IServiceProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>
    /// Returns null both for a null type and for a type that was never registered.
    /// </summary>
    public object? Resolve(Type? type)
    {
        if (type == null)
        {
            return null;
        }

        return _provider.GetService(type);
    }

    /// <summary>
    /// Disposing the provider also disposes the singletons it created.
    /// </summary>
    public void Dispose()
    {
        (_provider as IDisposable)?.Dispose();
    }
}

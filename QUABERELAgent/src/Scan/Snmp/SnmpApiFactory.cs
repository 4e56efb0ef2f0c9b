/*
 * Resolves the SNMP IApi from a dependency injection provider. Each constructor call overwrites
 * the static Instance, so code without injection uses the last factory built.
 */
using System;
using Quaberel.DataCollectionIntelligence.Snmp;
using Microsoft.Extensions.DependencyInjection;

namespace Quaberel.Scan.Snmp;

public class SnmpApiFactory
{
    private readonly IServiceProvider serviceProvider;

    public static SnmpApiFactory Instance { get; private set; }

    public SnmpApiFactory(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        Instance = this;
    }

    /// <summary>
    /// GetRequiredService throws if IApi is not registered.
    /// </summary>
    public IApi GetApi() => serviceProvider.GetRequiredService<IApi>();
}

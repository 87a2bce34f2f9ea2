/*
 * Reads a JSON settings file and then decrypts the Data user and password entries through ASP.NET
 * Core Data Protection before other code reads them.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

public class EncryptDataProtectionConfigSource : JsonConfigurationSource
{
    public override IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        EnsureDefaults(builder);
        return new EncryptDataProtectionConfigProvider(this);
    }
}

public class EncryptDataProtectionConfigProvider : JsonConfigurationProvider
{
    public EncryptDataProtectionConfigProvider(EncryptDataProtectionConfigSource source) : base(source) { }

    public override void Load(Stream stream)
    {
        base.Load(stream);
        // A private container is built on each load only to supply Data Protection services to
        // ApiEncryption's constructor, and it is disposed when Load ends.
        var services = new ServiceCollection();
        services.AddDataProtection();
        using var serviceProvider = services.BuildServiceProvider();
        var apiEncryption = ActivatorUtilities.CreateInstance<ApiObjects.ApiEncryption>(serviceProvider);
        // Unlike the AES provider, a present but empty value is still passed to Decrypt.
        if (Data.ContainsKey("Data:user"))
        {
            Data["Data:user"] = apiEncryption.Decrypt(Data["Data:user"]);
        }
        if (Data.ContainsKey("Data:password"))
        {
            Data["Data:password"] = apiEncryption.Decrypt(Data["Data:password"]);
        }
    }
}

/*
 * Registers JSON configuration sources whose credential values are decrypted after loading. One
 * family of entry points uses the Data Protection variant and the other uses the AES variant. Each
 * family has three overloads, and the shorter ones default optional and reloadOnChange to false,
 * so a missing file makes loading fail. The full overload checks its arguments, builds the source,
 * lets it resolve a file provider from the path and appends it to the builder, so its values
 * override those of sources added earlier.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System;

public static class CustomConfigProviderExtensions
{
    public static IConfigurationBuilder AddEncryptedDataprotectionProvider(
        this IConfigurationBuilder builder,
        string path) => AddEncryptedDataprotectionProvider(builder, path, optional: false, reloadOnChange: false);

    public static IConfigurationBuilder AddEncryptedDataprotectionProvider(
        this IConfigurationBuilder builder,
        string path,
        bool optional) => AddEncryptedDataprotectionProvider(builder, path, optional, reloadOnChange: false);

    public static IConfigurationBuilder AddEncryptedDataprotectionProvider(
        this IConfigurationBuilder builder,
        string path, bool optional,
        bool reloadOnChange)
    {
        if (builder == null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("File path must be a non-empty string.");
        }

        // FileProvider starts null so ResolveFileProvider can handle a rooted path: it makes a
        // physical provider for the path's folder and keeps only the file name in Path. Relative
        // paths are resolved later by EnsureDefaults against the builder's provider.
        var source = new EncryptDataProtectionConfigSource
        {
            FileProvider = null,
            Path = path,
            Optional = optional,
            ReloadOnChange = reloadOnChange
        };

        source.ResolveFileProvider();
        builder.Add(source);
        return builder;
    }

    public static IConfigurationBuilder AddEncryptedAESProvider(
       this IConfigurationBuilder builder,
       string path) => AddEncryptedAESProvider(builder, path, optional: false, reloadOnChange: false);

    public static IConfigurationBuilder AddEncryptedAESProvider(
        this IConfigurationBuilder builder,
        string path,
        bool optional) => AddEncryptedAESProvider(builder, path, optional, reloadOnChange: false);

    public static IConfigurationBuilder AddEncryptedAESProvider(
        this IConfigurationBuilder builder,
        string path, bool optional,
        bool reloadOnChange)
    {
        if (builder == null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("File path must be a non-empty string.");
        }

        var source = new EncryptAESConfigSource
        {
            FileProvider = null,
            Path = path,
            Optional = optional,
            ReloadOnChange = reloadOnChange
        };

        source.ResolveFileProvider();
        builder.Add(source);
        return builder;
    }
}

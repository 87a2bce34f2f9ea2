/*
 * Reads a JSON settings file like the standard JSON source, then replaces the Data and MI user and
 * password entries with their AES-decrypted values, so the rest of the configuration sees plain
 * values.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System.IO;

public class EncryptAESConfigSource : JsonConfigurationSource
{
    public override IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // EnsureDefaults fills in the file provider and parse-error handling from the builder when
        // the source lacks them.
        EnsureDefaults(builder);
        return new EncryptAESConfigProvider(this);
    }
}

public class EncryptAESConfigProvider : JsonConfigurationProvider
{
    public EncryptAESConfigProvider(EncryptAESConfigSource source) : base(source) { }

    public override void Load(Stream stream)
    {
        base.Load(stream);
        var apiEncryption = new ApiObjects.ApiEncryption();
        // The base load flattens nested keys with colons. An absent or empty entry is left as it
        // is and is not passed to AESDecrypt.
        if (Data.ContainsKey("Data:user") && !string.IsNullOrEmpty(Data["Data:user"]))
        {
            Data["Data:user"] = apiEncryption.AESDecrypt(Data["Data:user"], false);
        }
        if (Data.ContainsKey("Data:password") && !string.IsNullOrEmpty(Data["Data:password"]))
        {
            Data["Data:password"] = apiEncryption.AESDecrypt(Data["Data:password"], false);
        }
        if (Data.ContainsKey("MI:user") && !string.IsNullOrEmpty(Data["MI:user"]))
        {
            Data["MI:user"] = apiEncryption.AESDecrypt(Data["MI:user"], false);
        }
        if (Data.ContainsKey("MI:password") && !string.IsNullOrEmpty(Data["MI:password"]))
        {
            Data["MI:password"] = apiEncryption.AESDecrypt(Data["MI:password"], false);
        }
    }
}

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIVARA.ConnectAgent.Core.Security;

/// <summary>
/// Saved connection in %APPDATA%\BRIVARA\POSConnectAgent\credentials.json, so that the service can resume the last POS session.
/// </summary>
public class CredentialStore
{
    private readonly string _filePath;

    public CredentialStore(string? customDir = null)
    {
        var dir = customDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVARA", "POSConnectAgent");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "credentials.json");
    }

    public SavedCredentials LoadCredentials()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                return JsonSerializer.Deserialize<SavedCredentials>(File.ReadAllText(_filePath)) ?? new SavedCredentials();
            }
        }
        catch (Exception)
        {
            // An unreadable file counts as nothing saved
        }
        return new SavedCredentials();
    }

    public void SaveCredentials(string serverUrl, string savedToken, string lastPosStationId)
    {
        var credentials = new SavedCredentials { ServerUrl = serverUrl, SavedToken = savedToken, LastPosStationId = lastPosStationId };
        File.WriteAllText(_filePath, JsonSerializer.Serialize(credentials));
    }
}

public class SavedCredentials
{
    [JsonPropertyName("server_url")] public string ServerUrl { get; set; } = string.Empty;
    [JsonPropertyName("saved_token")] public string SavedToken { get; set; } = string.Empty;
    [JsonPropertyName("last_pos_station_id")] public string LastPosStationId { get; set; } = string.Empty;
}

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrovo.TelemetryBridge;

/// <summary>
/// Points SimHub's DiRT Rally reader at the bridge's DiRT port and puts the old port back later.
/// SimHub's settings file is a JSON object keyed by game; DiRT Rally's entry "DirtRally" holds the
/// "UDPPort" its reader listens on, and everything else in the file is left as it is. The old port
/// waits in the sidecar file until it is put back, so it survives a crash. SimHub keeps its
/// settings in memory and writes the file when it exits, so nothing is written while it runs.
/// </summary>
public sealed class SimHubDirtPort
{
    const string Game = "DirtRally", PortKey = "UDPPort";

    readonly string settingsPath, sidecarPath;
    readonly Func<bool> simHubRunning;
    readonly Action<string> say;

    public SimHubDirtPort(string settingsPath, string sidecarPath, Func<bool> simHubRunning, Action<string> say)
    {
        this.settingsPath = settingsPath;
        this.sidecarPath = sidecarPath;
        this.simHubRunning = simHubRunning;
        this.say = say;
    }

    /// <summary>An old port is waiting to be put back.</summary>
    public bool SidecarExists => File.Exists(sidecarPath);

    public void Configure(int port)
    {
        string byHand = $"set SimHub's DiRT Rally UDP port to {port} by hand (Games, DiRT Rally, Game config).";
        try
        {
            JsonNode settings = Read(out JsonObject entry);
            if (entry == null)
            {
                say($"SimHub's DiRT Rally port was not found in {settingsPath}: {byHand}");
                return;
            }
            int old = entry[PortKey].GetValue<int>();
            if (old == port) return;
            if (simHubRunning())
            {
                say($"SimHub is running, so its DiRT Rally port cannot be changed now: close SimHub and start the bridge again, or {byHand}");
                return;
            }
            // an existing sidecar holds the first original: an earlier run's change is not it
            if (!SidecarExists) File.WriteAllText(sidecarPath, new JsonObject { [PortKey] = old }.ToJsonString());
            entry[PortKey] = port;
            Write(settings);
            say($"SimHub's DiRT Rally port set to {port} (was {old}); it is put back when the bridge closes.");
        }
        catch (Exception ex)
        {
            say($"Could not set SimHub's DiRT Rally port ({ex.Message}): {byHand}");
        }
    }

    /// <summary>Puts the kept port back. withinBudget: the bridge is closing, so one try only; a
    /// failure leaves the sidecar for the next start.</summary>
    public void Restore(bool withinBudget)
    {
        if (!SidecarExists) return;
        if (simHubRunning())
        {
            say("SimHub is running, so its DiRT Rally port is put back at the bridge's next start (close SimHub first).");
            return;
        }
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                int old = JsonNode.Parse(File.ReadAllText(sidecarPath))[PortKey].GetValue<int>();
                JsonNode settings = Read(out JsonObject entry);
                if (entry == null) throw new InvalidDataException("its DiRT Rally port is not in " + settingsPath);
                entry[PortKey] = old;
                Write(settings);
                File.Delete(sidecarPath);
                say($"SimHub's DiRT Rally port put back to {old}.");
                return;
            }
            catch (IOException) when (!withinBudget && attempt < 3)
            {
                Thread.Sleep(200);      // the file may be busy for a moment
            }
            catch (Exception ex)
            {
                say($"Could not put SimHub's DiRT Rally port back ({ex.Message}); trying again at the bridge's next start.");
                return;
            }
        }
    }

    /// <summary>The whole settings file, and DiRT Rally's entry when it has a port (else null).</summary>
    JsonNode Read(out JsonObject entry)
    {
        entry = null;
        if (!File.Exists(settingsPath)) return null;
        JsonNode root = JsonNode.Parse(File.ReadAllText(settingsPath));
        if (root is JsonObject all && all[Game] is JsonObject game && game[PortKey] is JsonValue) entry = game;
        return root;
    }

    void Write(JsonNode settings)
    {
        string temp = settingsPath + ".tmp";
        File.WriteAllText(temp, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, settingsPath, overwrite: true);
    }
}

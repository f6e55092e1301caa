// The plugin's jobs, each run through the start (example/) as it joins the plugin to the stand-ins.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests run one at a time because they share the current directory, Console.Out and static state
/// such as the live objects and LethalConfigManager.Items. Each Boot's single load of MainMenu
/// destroys components left by the previous test.
/// </summary>
public class PluginTests : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder and sees no other
    /// test's config or music.
    /// </summary>
    private readonly string _game = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));

    public PluginTests()
    {
        Directory.CreateDirectory(_game);
        // Paths.ConfigPath is built from the current directory, so the plugin's settings and music
        // folder resolve under this test's folder.
        Directory.SetCurrentDirectory(_game);
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_game, true);
    }

    private static string Config(string game) => Path.Combine(game, "BepInEx", "config");

    private static void AddTracks(string game, params string[] names)
    {
        string music = Directory.CreateDirectory(Path.Combine(Config(game), "MineshaftElevatorMusic")).FullName;
        foreach (string name in names)
            File.WriteAllBytes(Path.Combine(music, name), Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVE"));
    }

    private void WriteSettings(string line)
    {
        Directory.CreateDirectory(Config(_game));
        // The name is the plugin GUID plus .cfg, as BaseUnityPlugin builds it, and ConfigFile
        // stores this line under a key such as General.EnableDebugLogs.
        File.WriteAllText(Path.Combine(Config(_game), "pl.mineshaft.elevator.music.cfg"), "[General]\n" + line + "\n");
    }

    private List<BaseConfigItem> BootWithMenu()
    {
        // Items is static and grows across tests, so only the items added after this count belong
        // to this boot.
        int before = LethalConfigManager.Items.Count;
        Program.Boot(0).StartHost();
        return LethalConfigManager.Items.Skip(before).ToList();
    }

    [Fact]
    public void LoadBindsTheSettingsKeepingTheFilesValuesAndPreloadsTheMusic()
    {
        WriteSettings("EnableDebugLogs = true");
        AddTracks(_game, "a.wav");
        // This fails the stub's MPEG check, since it has no ID3 start and its first byte is not
        // 0xFF, so it loads as a null clip. The log expects a warning for it, yet it still counts
        // among the 2 files found.
        File.WriteAllText(Path.Combine(Config(_game), "MineshaftElevatorMusic", "b.mp3"), "not audio");

        Program.Boot(0);
        Program.LoadMineshaft();
        MonoBehaviour.RunFrame();

        string cfg = File.ReadAllText(Path.Combine(Config(_game), "pl.mineshaft.elevator.music.cfg"));
        // The file held lowercase true, but it comes back as True because Bind converts it to bool
        // and Save writes it with Convert.ToString.
        foreach (string key in new[] { "VanillaNameKeywords = elevator,mineshaft,mine", "ClipNameWhitelist = ",
            "ObjectNameWhitelist = ", "VanillaStartWindowSeconds = 0.15", "RequireElevatorAudioPlaying = True",
            "ReplaceAnyPlayingInMineshaft = False", "EnableDebugLogs = True" })
            Assert.Contains(key, cfg);
        string log = _log.ToString();
        Assert.Contains("Mineshaft Elevator Music 1.0.5 loaded.", log);
        Assert.Contains("Found 2 music files", log);
        Assert.Contains("Loaded clip: a.wav", log);
        Assert.Contains("[Warning: Mineshaft Elevator Music] Loaded clip is null: b.mp3", log);
        Assert.Contains("Found candidate elevator audio source: MineshaftElevator / ElevatorRideMusic", log);
    }

    [Fact]
    public void HostRideKeepsTheVanillaClipWithoutMusicThenPlaysEachFileAddedLaterOnce()
    {
        Program.Boot(0).StartHost();
        AudioSource elevator = Program.LoadMineshaft();

        // With no files yet the vanilla clip stays, and the empty-folder message must appear on
        // exactly one log line.
        Assert.Equal("ElevatorRideMusic", Program.Ride(elevator));
        Assert.Single(_log.ToString().Split('\n'), l => l.Contains("No music files found. Put .ogg/.wav/.mp3 in the folder."));

        AddTracks(_game, "a.wav", "b.wav");
        // The results are sorted because the order of play is not checked, only that two rides
        // give each file once.
        Assert.Equal(new[] { "a.wav", "b.wav" }, new[] { Program.Ride(elevator), Program.Ride(elevator) }.OrderBy(n => n));
    }

    [Fact]
    public void ClientPlaysTheHostsTracksInItsOrderAndPlaysOnPastAMissingOne()
    {
        AddTracks(_game, "a.wav", "b.wav");
        string hostGame = _game + "-host";
        AddTracks(hostGame, "a.wav", "b.wav", "c.wav");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The host runs in its own process and folder, which also holds c.wav. It waits until
        // ConnectedClientsIds counts more than one (its own id plus this client), then rides three
        // times.
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" host 1 3 {port}")
        {
            WorkingDirectory = hostGame,
            RedirectStandardOutput = true,
        };
        using Process host = Process.Start(start);
        try
        {
            // This waits for the host's listening line so that the client does not connect before
            // the listener is up.
            while (!host.StandardOutput.ReadLine().StartsWith("Host on port"))
            {
            }
            // This returns when the host process ends: its socket closes, the client's read throws
            // EndOfStreamException (an IOException), and IsConnectedClient turns false.
            List<string> played = Program.Client(port);

            string[] hostRides = host.StandardOutput.ReadToEnd().Split('\n')
                .Where(l => l.StartsWith("Ride: ")).Select(l => l.Substring(6).Trim()).ToArray();
            Assert.Equal(3, hostRides.Length);
            // This client lacks c.wav, so its list is the host's rides with c.wav removed and the
            // rest in the host's order.
            Assert.Equal(hostRides.Where(t => t != "c.wav"), played);
            Assert.Contains("File not found: " + Path.Combine(Config(_game), "MineshaftElevatorMusic", "c.wav"), _log.ToString());
            Assert.Contains("Missing clip c.wav.", _log.ToString());
        }
        finally
        {
            host.Kill();
            Directory.Delete(hostGame, true);
        }
    }

    [Fact]
    public void MenuGetsTheSevenSettings()
    {
        List<BaseConfigItem> items = BootWithMenu();

        Assert.Equal(new[]
        {
            "General VanillaNameKeywords TextInputFieldConfigItem", "General ClipNameWhitelist TextInputFieldConfigItem",
            "General ObjectNameWhitelist TextInputFieldConfigItem", "General VanillaStartWindowSeconds FloatSliderConfigItem",
            "General RequireElevatorAudioPlaying BoolCheckBoxConfigItem", "General ReplaceAnyPlayingInMineshaft BoolCheckBoxConfigItem",
            "General EnableDebugLogs BoolCheckBoxConfigItem",
        }, items.Select(i => $"{i.Options.Section} {i.Options.Name} {i.GetType().Name}"));
        var slider = (FloatSliderOptions)items[3].Options;
        Assert.Equal((0.01f, 1f), (slider.Min, slider.Max));
        Assert.Contains("LethalConfig integration registered.", _log.ToString());
    }

    [Fact]
    public void KeywordsChangedInTheMenuApplyAtTheNextRide()
    {
        AddTracks(_game, "a.wav");
        List<BaseConfigItem> items = BootWithMenu();
        AudioSource elevator = Program.LoadMineshaft();
        Assert.Equal("a.wav", Program.Ride(elevator));

        ((ConfigEntry<string>)items.First(i => i.Options.Name == "VanillaNameKeywords").Entry).Value = "lift";

        // Neither MineshaftElevator nor ElevatorRideMusic contains lift, and the next ride is
        // expected to keep the vanilla clip.
        Assert.Equal("ElevatorRideMusic", Program.Ride(elevator));
    }

    // An earlier silent source that only the option's old any-clip rule, or a blank whitelist
    // falling back to the built-in keywords, would pick must not take the ride from the elevator.
    [Theory]
    [InlineData("ReplaceAnyPlayingInMineshaft = true", "Drip")]
    [InlineData("VanillaNameKeywords = lift", "MineCart")]
    public void TheRideIsReplacedOnTheElevatorNotOnAnEarlierSilentSource(string setting, string silentSource)
    {
        WriteSettings(setting);
        AddTracks(_game, "a.wav");
        Program.Boot(0).StartHost();
        SceneManager.LoadScene("Mineshaft", LoadSceneMode.Additive);
        AudioSource elevator = null;
        // The silent source is created first and Lift last, so elevator ends up as Lift, the only
        // source that plays; the silent one keeps its own clip.
        foreach (string name in new[] { silentSource, "Lift" })
        {
            elevator = new GameObject(name).AddComponent<AudioSource>();
            elevator.clip = new AudioClip { name = name + "Loop" };
        }

        Assert.Equal("a.wav", Program.Ride(elevator));
    }
}

// The start: does the game's part for the plugin, as the game and its mod loader would. Run it from
// the game folder: "host [clients] [rides] [port]" rides the elevator, "client [port]" plays along.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MineshaftElevatorMusic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static void Main(string[] args)
    {
        int Arg(int index, int fallback) => args.Length > index ? int.Parse(args[index]) : fallback;

        if (args.Length > 0 && args[0] == "client")
            Client(Arg(1, 7777));
        else
            Host(Arg(1, 0), Arg(2, 3), Arg(3, 7777));
    }

    /// <summary>Opens the game at its menu, loads the plugin as the mod loader does, then creates the network
    /// and shows the menu for a moment before a session starts.</summary>
    public static NetworkManager Boot(int port)
    {
        SceneManager.LoadScene("MainMenu", LoadSceneMode.Single);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.Port = port;
        RunFrames(0.1);
        return network;
    }

    /// <summary>Loads the mineshaft with its elevator, whose source holds the vanilla ride clip.</summary>
    public static AudioSource LoadMineshaft()
    {
        SceneManager.LoadScene("Mineshaft", LoadSceneMode.Additive);
        AudioSource elevator = new GameObject("MineshaftElevator").AddComponent<AudioSource>();
        elevator.clip = new AudioClip { name = "ElevatorRideMusic" };
        return elevator;
    }

    /// <summary>Steps frames in real time, about 60 a second.</summary>
    public static void RunFrames(double seconds)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(16))
            MonoBehaviour.RunFrame();
    }

    /// <summary>One ride: plays the vanilla clip, runs a second of frames, prints what the source then holds,
    /// stops it and waits a moment for the next.</summary>
    public static string Ride(AudioSource elevator)
    {
        AudioClip vanilla = elevator.clip;
        elevator.Play();
        RunFrames(1);
        string playing = elevator.clip.name;
        Console.WriteLine($"Ride: {playing}");
        elevator.Stop();
        elevator.clip = vanilla;
        RunFrames(0.2);
        return playing;
    }

    public static List<string> Host(int clients, int rides, int port)
    {
        NetworkManager network = Boot(port);
        network.StartHost();
        AudioSource elevator = LoadMineshaft();
        Console.WriteLine($"Host on port {network.Port}, waiting for {clients} client(s).");
        while (network.ConnectedClientsIds.Count <= clients)
            RunFrames(0.1);
        // Lets each client's plugin register its message handler before the first ride.
        RunFrames(0.5);

        var played = new List<string>();
        for (int i = 0; i < rides; i++)
            played.Add(Ride(elevator));
        return played;
    }

    /// <summary>Plays along until the host goes, printing each track the elevator source is given.</summary>
    public static List<string> Client(int port)
    {
        NetworkManager network = Boot(port);
        AudioSource elevator = LoadMineshaft();
        network.StartClient();
        Console.WriteLine($"Client {network.LocalClientId} connected.");

        var played = new List<string>();
        for (bool open = true; open; )
        {
            open = network.IsConnectedClient;
            RunFrames(0.05);
            if (elevator.isPlaying)
            {
                played.Add(elevator.clip.name);
                Console.WriteLine($"Track: {elevator.clip.name}");
                elevator.Stop();
            }
        }
        return played;
    }
}

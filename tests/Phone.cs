/*
 * Drives the app as a separate dotnet process whose local folder is a fresh temp directory, typing
 * commands on its standard input and collecting its output line by line. Start must come before
 * Send, Quit or Kill, and Run does Start then Quit. Send reads only up to a tile marker, so later
 * lines stay queued for the next Send or for Quit. Helpers build game and zip files in a second
 * temp folder and parse screens, frame counts and the saved settings file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Runs the app from its start command with its own local folder and types the user's commands.</summary>
internal sealed class Phone : IDisposable
{
    private Process _process;
    /// <summary>
    /// Filled by the output handler on another thread and completed when standard output ends,
    /// which lets Quit's consuming enumeration finish.
    /// </summary>
    private BlockingCollection<string> _lines;
    private readonly StringBuilder _errors = new StringBuilder();

    public string LocalFolder { get; } = Directory.CreateTempSubdirectory("phone").FullName;
    public string Files { get; } = Directory.CreateTempSubdirectory("games").FullName;

    public void Start()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Pcestalgia.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8,
        };
        start.Environment["PHONE_LOCAL_FOLDER"] = LocalFolder;
        var lines = _lines = new BlockingCollection<string>();
        _process = Process.Start(start);
        _process.OutputDataReceived += (s, e) => { if (e.Data == null) lines.CompleteAdding(); else lines.Add(e.Data); };
        _process.ErrorDataReceived += (s, e) => { lock (_errors) _errors.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Types the commands, then looks at the tile, and returns what they printed.</summary>
    public string Send(params string[] commands)
    {
        // The trailing tile command gives a known last answer, so reading stops at a line starting
        // with 'tile: '; TryTake waits up to 60 seconds per line and returns false on timeout or
        // once output has ended, which raises TimeoutException carrying what was read.
        foreach (var command in commands.Append("tile")) _process.StandardInput.WriteLine(command);
        _process.StandardInput.Flush();
        var output = new StringBuilder();
        while (_lines.TryTake(out var line, TimeSpan.FromSeconds(60)))
        {
            output.AppendLine(line);
            if (line.StartsWith("tile: ")) return output.ToString();
        }
        throw new TimeoutException("the app stopped answering:\n" + output);
    }

    public string Quit(params string[] commands)
    {
        foreach (var command in commands) _process.StandardInput.WriteLine(command);
        _process.StandardInput.Close();
        // Closing standard input ends the command stream; the parameterless WaitForExit also waits
        // for the redirected output handlers to drain before the error text is checked.
        Assert.True(_process.WaitForExit(60000), "the app did not close");
        _process.WaitForExit();
        lock (_errors) Assert.DoesNotContain("Unhandled exception", _errors.ToString());
        // Returns only lines not already taken by an earlier Send.
        return string.Join("\n", _lines.GetConsumingEnumerable());
    }

    public string Run(params string[] commands)
    {
        Start();
        return Quit(commands);
    }

    public void Kill()
    {
        _process.Kill();
        _process.WaitForExit();
    }

    /// <summary>
    /// Each screen dump begins with '== ', so Skip(1) drops whatever came before the first one.
    /// </summary>
    public static string[] Screens(string output) { return output.Split("== ").Skip(1).ToArray(); }

    public static int[] Frames(string output)
    {
        return Regex.Matches(output, @"game screen: (\d+) frames presented").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
    }

    public Dictionary<string, string[]> Settings()
    {
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(LocalFolder, ".settings.json")));
    }

    public string Game(string name, int size, byte first = 0)
    {
        var path = Path.Combine(Files, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var rom = new byte[size];
        // The file is zero-filled apart from the first byte; size must be at least 1, and name may
        // include subfolders.
        rom[0] = first;
        File.WriteAllBytes(path, rom);
        return path;
    }

    public string Zip(string name, string entry, int size)
    {
        var path = Path.Combine(Files, name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry(entry).Open())
            stream.Write(Enumerable.Repeat((byte)1, size).ToArray());
        return path;
    }

    public void Dispose()
    {
        // Kills only a started, still-running app, then deletes both temp folders with their
        // contents.
        if (_process != null && !_process.HasExited) _process.Kill();
        Directory.Delete(LocalFolder, true);
        Directory.Delete(Files, true);
    }
}

/*
 * A short console host for the plug-in. It starts the scene, then runs frames at 30 per second
 * of game time as stdin says: a key name (F8, F9) presses that key, "wait SECONDS" runs that many
 * seconds, "click TEXT" clicks the setup window's button or toggle with that text, "set LABEL
 * VALUE" moves the slider after that label, "quit" or the end of input stops. While the setup
 * window is open its controls are printed after each line. At the end, the picture that each
 * robot's mask shows is written as a PNG into the folder named by the first argument (default out).
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

var outDir = args.Length > 0 ? args[0] : "out";
Scene.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    var rest = line.Trim().Substring(words[0].Length).Trim();
    if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        Scene.Frames(Mathf.RoundToInt(seconds * 30f));
    else if (words[0] == "click" && rest.Length > 0)
    {
        GUI.Click(rest);
        Scene.Frames(1);
    }
    else if (words[0] == "set" && words.Length >= 3 && float.TryParse(words[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
    {
        GUI.Set(rest.Substring(0, rest.Length - words[^1].Length).Trim(), value);
        Scene.Frames(1);
    }
    else if (Enum.TryParse<KeyCode>(words[0], true, out var key) && words.Length == 1)
    {
        Input.Press(key);
        Scene.Frames(1);
    }
    else
    {
        Console.WriteLine($"Unknown command: {line}");
        continue;
    }
    foreach (var control in GUI.Controls)
        Console.WriteLine("  " + control);
}

Directory.CreateDirectory(outDir);
foreach (var (robot, file) in new[] { (Scene.Menu, "menu.png"), (Scene.Own, "own.png"), (Scene.Other, "other.png") })
{
    var shown = Scene.Shown(robot);
    if (shown == null)
    {
        Console.WriteLine($"{robot.name}: no mask");
        continue;
    }
    File.WriteAllBytes(Path.Combine(outDir, file), shown.EncodeToPNG());
    Console.WriteLine($"{robot.name}: mask written to {Path.Combine(outDir, file)} ({shown.width}x{shown.height})");
}

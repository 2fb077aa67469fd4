// Stand-in for the game and its BepInEx loader: loads the plug-ins through the Chainloader stand-in, runs the Unity
// stand-in's frames at a simulated 60 per second and turns typed commands into what a player does in the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameStandIn;
using Systems.GameStateSystems.GameState;
using UngodlyDNO;
using UngodlyDNOResearch;
using Utility.NativeContainers;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The constructor points Paths at the game folder, hands the plug-in assemblies to
    /// Chainloader.Start (the AI one only when asked) and runs one frame. Execute splits each line
    /// into words and sends the first word through Run's switch. It reports unknown commands and
    /// caught input errors as text, and most commands run one more frame so the game reacts before
    /// anything is read back. The wait command turns seconds into frames by dividing by
    /// Engine.FrameSeconds and rounding up, after taking off a small allowance so an exact multiple
    /// that lands slightly above its whole number is not rounded one frame too far. At 60 frames a
    /// second, wait 0.5 gives 30 frames. The click command splits its text at the last " in " to
    /// name a button within a window.
    /// </summary>
    public sealed class GameHost
    {
        public bool Quit;
        private readonly bool _withAi;

        public GameHost(string gameFolder, bool withAi)
        {
            Paths.GameRootPath = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(Paths.GameRootPath);
            _withAi = withAi;
            List<Assembly> plugins = new List<Assembly>();
            if (withAi) plugins.Add(typeof(UngodlyAiPlugin).Assembly);
            plugins.Add(typeof(ResearchPlugin).Assembly);
            Chainloader.Start(plugins.ToArray());
            Engine.RunFrame();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame();
        }

        // Runs one command line and returns what the host prints for it (the plug-in's log lines go straight to the console).
        public List<string> Execute(string line)
        {
            List<string> output = new List<string>();
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return output;
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                if (!Run(words, rest, output)) output.Add("unknown command: " + words[0]);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is IOException
                || e is JsonException || e is ArgumentException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                output.Add("bad input for '" + words[0] + "': " + e.Message);
            }
            return output;
        }

        private static float Num(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private bool Run(string[] w, string rest, List<string> output)
        {
            switch (w[0])
            {
                case "newgame":
                    GameWorld.NewGame(JsonSerializer.Deserialize<Mission>(File.ReadAllText(rest), GameWorld.Json));
                    Engine.RunFrame();
                    output.Add("new mission: " + GameWorld.Mission.Name);
                    return true;
                case "research":
                    ResearchState? state = GameWorld.StartResearch(int.Parse(w[1], CultureInfo.InvariantCulture));
                    output.Add(state == null ? "no research " + w[1] : state == ResearchState.Researching ? "researching " + w[1] : "cannot research " + w[1] + ": " + state);
                    Engine.RunFrame();
                    return true;
                case "cancel":
                    output.Add(GameWorld.Cancel() ? "research cancelled" : "nothing is being researched");
                    Engine.RunFrame();
                    return true;
                case "frames":
                    Frames(int.Parse(w[1], CultureInfo.InvariantCulture));
                    return true;
                case "wait":
                    Frames((int)Math.Ceiling(Num(w[1]) / Engine.FrameSeconds - 1e-3));
                    return true;
                case "show":
                    output.AddRange(GameWorld.Show());
                    return true;
                case "save":
                    File.WriteAllText(rest, JsonSerializer.Serialize(GameWorld.Save(), GameWorld.Json));
                    output.Add("saved " + rest);
                    return true;
                case "load":
                    SaveFile save = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(rest), GameWorld.Json);
                    GameWorld.Load(save);
                    Engine.RunFrame();
                    output.Add("loaded " + rest + " (save version " + save.SaveVersion + ")");
                    return true;
                case "quit":
                    Engine.Quit();
                    Quit = true;
                    return true;
                case "key":
                    KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(rest);
                    if (shortcut.MainKey == KeyCode.None) throw new FormatException("no key named '" + rest + "'");
                    Engine.PressKey(shortcut.MainKey, new List<KeyCode>(shortcut.Modifiers).ToArray());
                    Frames(2);
                    return true;
                case "input":
                    Engine.InputEnabled = w[1] == "on";
                    return true;
                case "click":
                    int split = rest.LastIndexOf(" in ", StringComparison.Ordinal);
                    GuiAction click = split < 0 ? Engine.Click(rest) : Engine.Click(rest.Substring(0, split), rest.Substring(split + 4));
                    Engine.RunFrame();
                    if (!click.Taken) output.Add("no button '" + rest + "' was drawn");
                    return true;
                case "mouse":
                    Engine.MousePosition = new Vector2(Num(w[1]), Num(w[2]));
                    Engine.RunFrame();
                    return true;
                case "wheel":
                    Engine.ScrollOnce(Num(w[1]));
                    Engine.RunFrame();
                    return true;
                case "drag":
                    GuiAction drag = Engine.Drag(Num(w[1]), Num(w[2]));
                    Engine.RunFrame();
                    if (!drag.Taken) output.Add("no window can be dragged");
                    return true;
                case "screen":
                    foreach (GuiEntry entry in Engine.LastPass)
                        output.Add(entry.Kind + ": " + entry.Text + (entry.Alpha < 1f ? "  (alpha " + entry.Alpha.ToString("0.00", CultureInfo.InvariantCulture) + ")" : ""));
                    return true;
                case "cursor":
                    output.Add("cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden") + ", camera zoom "
                        + GameWorld.PlayerInput?.CameraZoom.ToString("0.#", CultureInfo.InvariantCulture) + ", pointer over UI " + GameWorld.PlayerInput?.PointerOverUi);
                    return true;
                case "destroy":
                case "deactivate":
                    GameObject target = GameObject.Find(rest);
                    if (target == null) output.Add("no object named '" + rest + "'");
                    else if (w[0] == "destroy") UnityEngine.Object.Destroy(target);
                    else target.SetActive(false);
                    Engine.RunFrame();
                    return true;
                case "playerloop":
                    if (rest != "reset") return false;
                    Engine.ResetPlayerLoop();
                    GameWorld.InstallLoop();
                    Engine.RunFrame();
                    return true;
                case "jobfault":
                    SharedNativeContainersUtility.StuckJob = w[1] == "on" ? "ResearchProgressJob" : null;
                    return true;
                case "ai":
                    if (!_withAi) output.Add("the AI plug-in is not loaded (start with --with-ai)");
                    else Ai(w, output);
                    Engine.RunFrame();
                    return true;
            }
            return false;
        }

        private static void Ai(string[] w, List<string> output)
        {
            switch (w[1] + (w.Length > 2 && w[1] != "tolerance" ? " " + w[2] : ""))
            {
                case "open": UngodlyGui.SetOpen(true); break;
                case "close": UngodlyGui.SetOpen(false); break;
                case "mec on": UngodlyRuntime.MecActive = true; break;
                case "mec off": UngodlyRuntime.MecActive = false; break;
                case "guard on": UngodlyRuntime.GuardActive = true; break;
                case "guard off": UngodlyRuntime.GuardActive = false; break;
                case "tolerance": UngodlyConfig.NoTeleportTolerance.Value = Num(w[2]); break;
                default: output.Add("ai takes open, close, mec on|off, guard on|off or tolerance X"); break;
            }
        }
    }
}

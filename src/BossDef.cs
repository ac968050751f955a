/*
 * Plain data record for one boss: biome, spawn amount, naming, prefab and item keys, movement
 * limits, move lists, tint, arena and storm settings. It has no behaviour of its own. Strings
 * default to empty and arrays to empty rather than null, so readers can use them without null
 * checks.
 */
using System;
using UnityEngine;

namespace SnakewaySurfer;

internal sealed class BossDef
{
    public int Biome;
    public int Amount;
    public float Fly;
    public bool Aim;
    public bool Throw;
    public float BackdropTurn;
    public bool Storm;
    public float Chase;
    public string Name = "";
    public string Prefab = "";
    public string Key = "";
    public string Item = "";
    public string HitItem = "";
    public string HitVerb = "";
    /// <summary>
    /// Unless set otherwise, a boss uses mode "run", distance 26, max height 8, walls 4 and a
    /// wooden ground torch.
    /// </summary>
    public string Mode = "run";
    public float Distance = 26f;
    public float MaxHeight = 8f;
    public string Minion = "";
    /// <summary>
    /// This is a jagged array, so each entry is its own list of move names and the entries can
    /// differ in length.
    /// </summary>
    public string[][] Moves = Array.Empty<string[]>();
    public string[] StarMoves = Array.Empty<string>();
    public Color Tint = new Color(1f, 0.3f, 0.1f);
    public string Location = "";
    public float BackdropSize = 1f;
    public float Walls = 4f;
    public string Torch = "piece_groundtorch_wood";
    public string Env = "";
    public string StormSound = "";
    public string StrikeFx = "";
    public string StrikeSfx = "";
    public string Vines = "";
}

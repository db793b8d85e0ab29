/*
 * Pairs each selectable setting value with its display text: every record's ToString returns the
 * text to show, while its Value keeps the underlying value.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GameloopFix;

/// <summary>
/// For example, "1920x1080" with Use "X" shows "1920 × 1080  ·  4:3  ·  X".
/// </summary>
public record ResolutionChoice(string Value,string? Use=null){public override string ToString()=>Value.Replace("x"," × ")+(Use==null?"":$"  ·  4:3  ·  {Use}");}
/// <summary>
/// Shows only Label; the integer Value is kept for use once this choice is selected.
/// </summary>
public record GameSettingChoice(int Value,string Label){public override string ToString()=>Label;}
/// <summary>
/// Takes Label before Value, the reverse of GameSettingChoice, so positional arguments must follow
/// this order.
/// </summary>
public record GraphicsChoice(string Label,int Value){public override string ToString()=>Label;}

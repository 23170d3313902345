/*
 * Adds a chaining helper that runs a setup action on an object and returns that same object, so an
 * element can be configured inside one expression.
 */
using System.Windows;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;

namespace GameLauncher.Ui;

internal static class ExtensionsElements
{
    /// <summary>
    /// Works for any type, not only WPF elements; if regler throws, the exception propagates and
    /// nothing is returned.
    /// </summary>
    public static T Avec<T>(this T element, Action<T> regler) { regler(element); return element; }
}

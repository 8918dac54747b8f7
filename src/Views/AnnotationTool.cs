using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using CoolTools.Services;
using ColorConverter = System.Windows.Media.ColorConverter;
namespace CoolTools.Views;
/// <summary>
/// Pointer is the first member, so it is the default value.
/// </summary>
public enum AnnotationTool { Pointer, Pen, Rectangle, Ellipse, Arrow, Text, PostIt, Eraser }

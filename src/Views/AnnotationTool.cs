/*
 * Enumerates eight annotation tools, from Pointer through Eraser.
 */
namespace CoolTools.Views;
public enum AnnotationTool { Pointer, Pen, Rectangle, Ellipse, Arrow, Text, PostIt, Eraser }

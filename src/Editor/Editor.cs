/*
 * Lists caption display choices: text backdrop style, vertical position, and bar or on-video
 * placement.
 */
using System.Windows.Media;

using System.Windows;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;

namespace LorlaRa.Editor;

public enum Background { Box, Shadow, Outline, Plain }

public enum Position { Bottom, Middle, Top, Custom }

public enum Placement { Bar, OnVideo }

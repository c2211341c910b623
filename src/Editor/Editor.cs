/*
 * Lists caption display choices: text backdrop style, vertical position, and bar or on-video
 * placement.
 */
namespace LorlaRa.Editor;

public enum Background { Box, Shadow, Outline, Plain }

public enum Position { Bottom, Middle, Top, Custom }

public enum Placement { Bar, OnVideo }

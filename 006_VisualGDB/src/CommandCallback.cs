/*
 * Callback signature taking text, a flag and a parsed command-line action.
 */
using ZalmeZa.Commands;

public delegate void CommandCallback(string text, bool flag, CommandLineAction action);
